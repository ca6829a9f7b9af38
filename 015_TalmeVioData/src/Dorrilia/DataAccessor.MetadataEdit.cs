/*
 * Adds members to list hierarchies and works out which attributes a new member can be created
 * with. GetCreateMemberParameters maps entity types to hierarchies of the current cube, keeps only
 * the level properties that can be written, and for entity properties finds a lookup hierarchy and
 * level, using a copied connection when the list belongs to another module. CreateMember adds the
 * item through a GraphQL mutation (AddListItem then AddListItems), then sends any other attribute
 * values as one EDIT submission in a refresh request. Last, it clears that hierarchy's member
 * cache and refreshes stale data. Formula references of the form module.item are parsed and
 * resolved to a module connection and a measure name. Several create, delete and move operations
 * throw NotImplementedException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using GraphQL;
using GraphQL.Client.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Context;
using Simple.OData.Client;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Extensions;
using CreateMemberAttribute = TalmeVio.Data.PivotDefinition.CreateMemberAttribute;

namespace TalmeVio.Data.Dorrilia
{
    using TalmeVio.Data.Dorrilia.GraphQL;
    using TalmeVio.Data.Dorrilia.Refresh;

    partial class DataAccessor
    {
        /// <summary>
        /// Reads only the first array in entityLongIDs and in labels, pairing ID i with label i.
        /// labels[0] must be at least as long as entityLongIDs[0]. A repeated ID keeps the label
        /// seen last.
        /// </summary>
        Dictionary<string, string> ReadLabelPageResponse(LabelPageResponse pageResponse)
        {
            var labels = new Dictionary<string, string>(pageResponse.entityLongIDs[0].Length);
            for(int i = 0; i < pageResponse.entityLongIDs[0].Length; i++)
            {
                labels[pageResponse.entityLongIDs[0][i].ToString()] = pageResponse.labels[0][i];
            }
            return labels;
        }

        /// <summary>
        /// Turns the level unique name into its hierarchy and level number through
        /// GetLevelListProperties (below), then builds the parameters from that level's list
        /// properties.
        /// </summary>
        public CreateMemberParameters GetCreateMemberParameters(Connection conn, string levelUniqueName)
        {
            var levelProps = GetLevelListProperties(conn, levelUniqueName);

            return GetCreateMemberParameters(conn, levelProps);
        }

        /// <summary>
        /// Returns a CODE attribute first, then one attribute per writable TEXT, NUMBER or ENTITY
        /// property of the level. Entity attributes carry the hierarchy and level that their values
        /// are looked up in.
        /// </summary>
        CreateMemberParameters GetCreateMemberParameters(Connection conn, List levelProps)
        {
            const int measureDimensionType = 2;

            //Cache mapping of Entity Type (Long ID) -> Hierarchy (Unique Name)
            var hiers = GetHierarchies(conn);
            var hierForEntityType = new Dictionary<long, string>();
            // Hierarchies whose DIMENSION_TYPE parses to 2 are skipped. int.Parse throws if the
            // value is not an integer.
            foreach (var hierProps in hiers.Where(h => int.Parse(h["DIMENSION_TYPE"], CultureInfo.InvariantCulture) != measureDimensionType))
            {
                var dimDef = JsonConvert.DeserializeObject<DimensionResponse>(hierProps["ANA_DIMDEF"]);
                foreach (var memberClass in dimDef.memberClasses)
                {
                    var entityType = long.Parse(memberClass.id, CultureInfo.InvariantCulture);
                    // When several hierarchies declare the same member class, the first one in
                    // GetHierarchies order is kept.
                    if (!hierForEntityType.ContainsKey(entityType))
                    {
                        hierForEntityType[entityType] = hierProps["HIERARCHY_UNIQUE_NAME"];
                    }
                }
            }

            // Numbered lists get no caption, so HasCaption is false for them.
            var paraams = new CreateMemberParameters
            {
                HasCaption = !levelProps.isNumberedList,
                Attributes =
                    {
                        new CreateMemberAttribute("CODE", "Code", true, DataTypes.String, null, null, null)
                    }
            };
            // The filter keeps ENTITY properties with no formula, and ENTITY properties whose
            // formula points at a measure that has no formula of its own. It keeps TEXT and NUMBER
            // only when they have no formula. Every other data type is dropped.
            paraams.Attributes.AddRange(levelProps.properties.Where(p =>
                {
                    switch (p.format.dataType)
                    {
                        case "ENTITY":
                            if (!p.formula.IsNullOrEmpty())
                            {
                                // Entity is writable/editable if and only if the corresponding lineitem is not formula defined.
                                try
                                {
                                    var (measureConn, measureName) = GetMeasureInfoFromFormula(conn, p.formula);
                                    EnsureMeasureExtendedMetadataExists(measureConn);
                                    return GetMeasureProp(measureConn, measureName, Properties.Dorrilia.Measure.Formula).IsNullOrEmpty();
                                }
                                catch(Exception ex)
                                {
                                    // Any failure while resolving the formula leaves the entity
                                    // attribute out rather than failing the whole call.
                                    _logger.Error(ex, "Error finding if Entity is writable.");
                                    return false;
                                }
                            }
                            break;
                        case "TEXT":
                        case "NUMBER":
                            // Only generate/display text/number attributes if they are not formula defined.
                            return p.formula.IsNullOrEmpty();
                        default:
                            return false;
                    }
                    // Reached only from the ENTITY case when its formula is empty.
                    return true;
                })
                .Select(p =>
                {
                    // The attribute name is the property's entity long ID as an invariant string.
                    // CreateMember later matches attribute keys against this form.
                    var entityProps = p.entityLongId.ToString(CultureInfo.InvariantCulture);
                    var caption = p.name;
                    switch (p.format.dataType)
                    {
                        case "ENTITY":
                            long listType = p.format.list.entityLongId;
                            Connection modConn = null;
                            Connection lookupConn;
                            // If the entity's list type belongs to a hierarchy of the current
                            // cube, that hierarchy is used directly. Otherwise the module that
                            // holds the list is found, and a copy of the connection is pointed at
                            // that module.
                            if(hierForEntityType.TryGetValue(listType, out var targetHier))
                            {
                                // If it's in the current cube then there's no need to use a different connection
                                lookupConn = conn;
                            }
                            else
                            {
                                var module = GetModuleForDimension(conn, listType);

                                modConn = new Connection();
                                modConn.CopyFrom(conn);
                                modConn.Cube = new StringVariable(module.entityLongId.ToString(CultureInfo.InvariantCulture));
                                modConn.Properties["XL3_CUBE_CAPTION"] = module.name;

                                // First throws InvalidOperationException when no AppliesTo entry
                                // of the module has the list's entity long ID.
                                var firstDim = module.AppliesTo.First(clf => clf.entityLongId == listType);
                                targetHier = DataAccessorBase.FixUniqueNameParts([firstDim.name, firstDim.name]); // [DimName, HierName] I.e. Use Default Hierarchy
                                lookupConn = modConn;
                            }

                            var memClass = listType.ToString(CultureInfo.InvariantCulture);
                            var members = GetHierarchyMemberNavigator(lookupConn, targetHier).GetAllMembers().AsEnumerable();
                            // When the hierarchy has an All member, it is taken to be the first
                            // member returned and is skipped before searching by member class.
                            if(GetHierProp(lookupConn, targetHier, "ALL_MEMBER") != null)
                            {
                                members = members.Skip(1);
                            }

                            // Stays null when no member of the hierarchy has the list's member
                            // class.
                            string targetLevel = null;
                            var firstMember = members.FirstOrDefault(m => m.MemberClass == memClass);
                            if(firstMember != null)
                            {
                                targetLevel = GetMemberProp(lookupConn, GetMemberUniqueName(targetHier, firstMember), "LEVEL_UNIQUE_NAME");
                            }

                            // modConn is non-null only when the list came from another module.
                            // CreateMember uses it to read member captions there.
                            return new CreateMemberAttribute(entityProps, caption, true, DataTypes.String, targetHier, targetLevel, modConn);

                        case "TEXT":
                            return new CreateMemberAttribute(entityProps, caption, true, DataTypes.String, null, null);

                        case "NUMBER":
                            // NUMBER properties are exposed as Currency.
                            return new CreateMemberAttribute(entityProps, caption, true, DataTypes.Currency, null, null);

                        default:
                            // The filter above lets only ENTITY, TEXT and NUMBER through, so this
                            // branch is reached only if that filter changes.
                            throw new NotImplementedException();
                    }
                }));

            return paraams;
        }

        public void CreateCube(Connection Conn, PivotDefinition.Cube Cube) => throw new NotImplementedException();

        public void CreateMember(Connection Conn, PivotDefinition.Member Member, string RelativeTo, bool InsertBefore) =>
            throw new NotImplementedException();

        public void CreateMember(Connection Conn, PivotDefinition.Member Member, string Parent, string Before)
        {
            // Only appending under Parent is handled. Passing a sibling to insert before throws.
            if(Before != null)
            {
                throw new NotImplementedException();
            }

            var parentMemberProps = GetMemberProps(Conn, Parent);

            var hierUniqueName = parentMemberProps["HIERARCHY_UNIQUE_NAME"];
            var hierProps = GetHierProps(Conn, hierUniqueName);

            object code = null;
            // CODE goes into the list item itself, not into a cell edit. code stays null when
            // Attributes is null or has no CODE entry.
            Member.Attributes?.TryGetValue("CODE", out code);
            var newItem = AddListItem(Conn, hierUniqueName, Parent, Member.Caption, code?.ToString());

            // The sequence is lazy and is enumerated both by Any and again inside cellChanges.
            // CODE and attributes with null values are left out.
            var props = Member.Attributes?.Where(x => x.Key != "CODE" && x.Value != null);
            if(props != null && props.Any())
            {
                // The new item sits one level below its parent, so its properties come from level
                // LEVEL_NUMBER + 1.
                var levelNumber = int.Parse(parentMemberProps["LEVEL_NUMBER"], CultureInfo.InvariantCulture);
                var levelProps = GetLevelListProperties(Conn, hierUniqueName, levelNumber + 1);
                // createProps is needed only for ENTITY values, to find which connection their
                // lookup hierarchy lives on.
                var createProps = GetCreateMemberParameters(Conn, levelProps);

                var refreshRequest = CreateRefreshRequest(Conn);
                refreshRequest.requestType = "VIEW_REQUEST_SET";
                refreshRequest.submissions = new List<Submission>()
                {
                    new Submission()
                    {
                        operation = "EDIT",
                        workspaceId = refreshRequest.workspaceId,
                        cellChanges = props.Select(prop=>
                        {
                            try
                            {
                                // Matched by the key in invariant form. When nothing matches,
                                // anaProp is null and the switch falls to the default, so the
                                // value is written as text.
                                var anaProp = levelProps.properties.FirstOrDefault(x => x.entityLongId.ToString(CultureInfo.InvariantCulture) == prop.Key);

                                // A cell is addressed as {level list ID, new item ID, property
                                // ID}. For example, the key "123" targets {levelId, newItemId,
                                // 123}. A non-numeric key makes long.Parse throw, and the catch
                                // below drops that change.
                                var edit = new CellChange()
                                {
                                    modelId = refreshRequest.modelId,
                                    noCurrentValue = true,
                                    entityLongIds = new long[] { levelProps.entityLongId, newItem.entityLongId, long.Parse(prop.Key, CultureInfo.InvariantCulture) },
                                };
                                switch(anaProp?.format?.dataType)
                                {
                                    case "NUMBER":
                                        edit.asText = false;
                                        // The value is converted with the invariant culture, so
                                        // the string "1.5" becomes 1.5.
                                        edit.newValue = Convert.ToDouble(prop.Value, CultureInfo.InvariantCulture);
                                        break;
                                    case "ENTITY":
                                        var entityConn = createProps.Attributes.FirstOrDefault(x => x.Name == anaProp.entityLongId.ToString(CultureInfo.InvariantCulture)).Connection ?? Conn;
                                        // The attribute value is taken as a member unique name in
                                        // the lookup hierarchy, and its caption is what gets
                                        // written.
                                        var entityMemberCode = GetMemberProp(entityConn, prop.Value.ToString(), "MEMBER_CAPTION");
                                        edit.asText = true;
                                        edit.newText = entityMemberCode;

                                        // If the corresponding measure is not formula-defined then allow editing of cell, adjusting entity ids.
                                        if(!anaProp.formula.IsNullOrEmpty())
                                        {
                                            // A formula-backed entity is written to the referenced
                                            // measure instead. Its address becomes {module cube
                                            // ID, new item ID, measure key}, which requires the
                                            // module's Cube value to be numeric.
                                            var (measureConn, measureName) = GetMeasureInfoFromFormula(Conn, anaProp.formula);
                                            var measureKey = GetMemberProp(measureConn, measureName, "MEMBER_KEY");
                                            edit.entityLongIds = new long[] { long.Parse(measureConn.Cube.Value, CultureInfo.InvariantCulture), newItem.entityLongId, long.Parse(measureKey, CultureInfo.InvariantCulture) };
                                        }
                                        break;
                                    case "TEXT":
                                    default:
                                        edit.asText = true;
                                        edit.newText = prop.Value.ToString();
                                        break;
                                }
                                return edit;
                            }
                            catch(Exception ex)
                            {
                                // A failing attribute is logged and filtered out by the Where
                                // below, and the remaining changes are still sent.
                                _logger.Error(ex, "Error creating prop {0}", prop.Key);
                                return null;
                            }
                        }).Where(x=>x!=null).ToArray(),
                    }
                };

                var requestConfiguration = new RequestConfiguration()
                {
                    method = HttpMethod.Post,
                    data = refreshRequest,
                };

                var refreshUrl = GetRefreshUrl(Conn);

                JsonRefreshRequest(Conn, refreshUrl, requestConfiguration);
            }
            // Runs whether or not attribute values were sent, so the new item is visible on the
            // next member read.
            ClearHierarchyMembersCache(Conn, hierProps["ANA_ID"]);
            RefreshStales(Conn);
        }

        (Connection Conn, string MemberName) GetMeasureInfoFromFormula(Connection conn, string formula)
        {
            // For example, the formula "'Sales Plan'.Revenue" gives module "Sales Plan" and item
            // "Revenue". The module is found by cube caption and the line item by measure caption
            // on a copied connection. Each lookup that fails throws with a message naming the
            // missing part.
            var (module, item) = ParseItemFormula(formula);
            if(module == null)
            {
                throw new Exception($"Could not parse formula {formula}.");
            }

            var modName = GetCubes(conn).Where(c => c["CUBE_CAPTION"] == module).Select(c => c["CUBE_NAME"]).FirstOrDefault();
            if(modName == null)
            {
                throw new Exception($"Could not find module {module}.");
            }

            var modConn = new Connection();
            modConn.CopyFrom(conn);
            modConn.Cube = new StringVariable(modName);

            var liName = GetMeasures(modConn).Where(li => li["MEASURE_CAPTION"] == item).Select(li => li["MEASURE_UNIQUE_NAME"]).FirstOrDefault();
            if(liName == null)
            {
                throw new Exception($"Could not find lineItem {item}.");
            }
            return (modConn, liName);
        }

        public void DeleteCube(Connection Conn, bool deleteDimensions) => throw new NotImplementedException();

        public void DeleteMember(Connection Conn, string Member) => throw new NotImplementedException();

        public void EnsureMembersExist(Connection conn, PivotDefinition.Member Member, string idAttr) => throw new NotImplementedException();

        public void MoveMember(Connection Conn, string uniqueName, string RelativeTo, bool InsertBefore, bool KeepDuplicate) =>
            throw new NotImplementedException();

        public void MoveMember(Connection Conn, string uniqueName, string Parent, string Before, bool KeepDuplicate) =>
            throw new NotImplementedException();

        /// <summary>
        /// Splits at the first '.' outside single quotes. The loop stops as soon as it finds one. A
        /// doubled quote toggles inName twice, so it stays inside the name. Example:
        /// "'A.B''s'.Total" splits at index 8, giving module "A.B's" and item "Total". A formula
        /// with no such dot yields (null, null).
        /// </summary>
        static (string Module, string Item) ParseItemFormula(string formula)
        {
            var inName = false;
            var si = -1;
            for(int i = 0; i < formula.Length && si == -1; i++)
            {
                switch(formula[i])
                {
                    case '\'':
                        inName = !inName;
                        break;
                    case '.':
                        if(!inName) { si = i; }
                        break;
                }
            }
            if(si != -1)
            {
                var module = formula.Substring(0, si);
                var item = formula.Substring(si + 1);
                return (UnescapeName(module), UnescapeName(item));
            }
            return (null, null);
        }

        /// <summary>
        /// Wraps a name in single quotes and doubles any quotes inside it, so O'Neil becomes
        /// 'O''Neil'.
        /// </summary>
        static string EscapeName(string name) => '\'' + name.Replace("'", "''") + '\'';

        /// <summary>
        /// Names not wrapped in quotes are returned unchanged. An empty name, as from a formula
        /// starting with '.', makes name[0] throw.
        /// </summary>
        static string UnescapeName(string name) => name[0] == '\'' && name[name.Length - 1] == '\''
            ? name.Substring(1, name.Length - 2).Replace("''", "'")
            : name;

        GraphQLHttpClient GetGraphQLClient(Uri uri)
        {
            string uriStr = uri.ToString();
            // One client per URI string is created and then reused from _graphQLClients on later
            // calls.
            return _graphQLClients.GetOrAdd(uriStr, u =>
                new GraphQLHttpClient(u, new global::GraphQL.Client.Serializer.Newtonsoft.NewtonsoftJsonSerializer(), Net.GetHttpClient(true, false)));
        }

        ListItem AddListItem(Connection conn, string hierarchy, string parent, string name, string code = null)
        {
            var items = new (string Name, string Code)[] { (name, code) };
            // Single-item wrapper that returns the first item in the mutation's result.
            return AddListItems(conn, hierarchy, parent, items)[0];
        }
        ListItem[] AddListItems(Connection conn, string hierarchy, string parent, (string Name, string Code)[] items)
        {
            ParseEntityLongId(GetHierProp(conn, hierarchy, "ANA_ID"));

            // New items are added at the level just below the parent.
            var parentLevelNumber = int.Parse(GetMemberProp(conn, parent, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);
            var level = GetLevelListProperties(conn, hierarchy, parentLevelNumber + 1);

            dynamic addItemInput = new ExpandoObject();
            string query;

            // Numbered lists and ordinary lists use different mutations and input shapes. The
            // response type is chosen the same way below.
            if(level.isNumberedList)
            {
                addItemInput.listEntityLongId = level.entityLongId;
                // For numbered lists, only the codes that are present are sent, while the count
                // covers every requested item, so a codeless item is still added.
                string[] codes = items.Where(item => item.Code != null).Select(item => item.Code).ToArray();
                addItemInput.codes = codes;
                // Example: items (A, "c1") and (B, null) send codes ["c1"] with numberOfItems 2.
                addItemInput.numberOfItems = items.Length;

                query = """
                    mutation AddListItems($addItemsInput: AddItemsToNumberedListInput!)
                    { 
                        addItemsToNumberedList(input: $addItemsInput)
                        {
                            items
                            {
                                name
                                code
                                entityLongId
                            }
                        }
                    }
                    """;
            }
            else
            {
                addItemInput.entityLongId = level.entityLongId;
                // Ordinary list items are always appended at the end of the list.
                addItemInput.insertPosition = "END";
                var itms = items.Select(item =>
                {
                    if(item.Code != null)
                    {
                        // Anonymous objects leave code out entirely when it is null. The cast to
                        // object lets both shapes share one array.
                        return (object)new { name = item.Name, code = item.Code };
                    }
                    return new { name = item.Name };
                }).ToArray();
                addItemInput.items = itms;

                query = """
                    mutation AddListItems($addItemsInput: AddListItemsInput!)
                    { 
                        addListItems(input: $addItemsInput)
                        {
                            items
                            {
                                name
                                code
                                entityLongId
                            }
                        }
                    }
                    """;
            }

            // A hierarchy whose level 0 has a top level only accepts items placed under a parent.
            if(GetLevelListProperties(conn, hierarchy, 0).HasTopLevel && parent == null)
            {
                throw new InvalidOperationException("Member must have a parent.");
            }

            if(parent != null)
            {
                // The parent's MEMBER_KEY supplies the parent entity ID that the mutation expects.
                var parKey = ParseEntityLongId(GetMemberProp(conn, parent, "MEMBER_KEY"));
                addItemInput.parentEntityLongId = parKey;
            }

            var variables = new { addItemsInput = addItemInput };

            IAddListItemsResponse addItemsOutput = level.isNumberedList ?
                ExecuteGraphQLQuery<AddNumberedListItemsResponse>(conn, query, variables).Data :
                ExecuteGraphQLQuery<AddListItemsResponse>(conn, query, variables).Data;

            // Items come back in the order the service returns them, and AddListItem takes index
            // 0.
            return addItemsOutput.Result.Items;
        }

        /// <summary>
        /// Resolves a level unique name to its hierarchy and level number, then delegates to the
        /// overload that takes those two values.
        /// </summary>
        List GetLevelListProperties(Connection conn, string levelUniqueName)
        {
            var props = GetLevelProps(conn, levelUniqueName);

            var hierUniqueName = props["HIERARCHY_UNIQUE_NAME"];
            var levelNumber = int.Parse(props["LEVEL_NUMBER"], CultureInfo.InvariantCulture);
            return GetLevelListProperties(conn, hierUniqueName, levelNumber);
        }
    }
}
