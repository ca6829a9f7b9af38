/*
 * Reads list, subset and module metadata from a remote GraphQL endpoint and adds items to lists,
 * alongside static helpers that convert ids, dates, captions and error text. AddListItems finds
 * the list behind the child level of a parent member through GetLevelListProperties, which swaps a
 * subset id for the id of its list. It then builds a mutation whose shape depends on whether that
 * list is numbered. The metadata reads check the per-user cache first and query only on a miss,
 * caching what the server returns. Every request goes through ExecuteGraphQLQuery, which reuses
 * the authorization header from a request built for the connection, blocks until the reply arrives
 * and turns any GraphQL errors into a DataException.
 */
using GraphQL;
using GraphQL.Client.Http;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Serialization;
using TalmeVio;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Dorrilia;
using TalmeVio.Data.Dorrilia.GraphQL;
using TalmeVio.Data.Cache;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Json;
using TalmeVio.Resources;

namespace TalmeVio.Data.Dorrilia
{
    public partial class DorriliaDataAccessor :
        HttpJsonDataAccessorBase,
        IMdqDataAccessor<Member, string>, IDataAccessor, IRawDataAccessor, IDisposable, ICubeDefinitionChangeDataAccessor
    {
        /// <summary>
        /// Static lookup from string ids to dimension types. One instance is shared by every
        /// accessor, and the dictionary itself can be changed, so edits made at runtime are seen
        /// everywhere.
        /// </summary>
        public static Dictionary<string, DimensionTypes> DimensionTypeIds { get; } =
            new Dictionary<string, DimensionTypes>(StringComparer.OrdinalIgnoreCase)
            {
                { "20000000012", DimensionTypes.Measures },
                { "20000000003", DimensionTypes.Date }
            };

        /// <summary>
        /// Replaces every placeholder token with Environment.NewLine, so the result depends on the
        /// platform's line ending. str must not be null.
        /// </summary>
        internal static string ReplaceNewLineTokenInUserMetadata(string str) => str.Replace("@@@DORRILIA-NEWLINE@@@", Environment.NewLine);


        /// <summary>
        /// Strips the outer quotes and collapses doubled quotes only when the value is wrapped in
        /// quotes and contains a doubled pair. Example: the six characters "a""b" become a"b. A
        /// quoted value without a doubled pair, such as "a,b", comes back unchanged with its
        /// quotes. The two-character value "" passes every check and becomes an empty string.
        /// </summary>
        internal static string UnquoteWhenContainsComma(string val) =>
            val.IsNullOrEmpty() || val.Length < 2 || val[0] != '"' || val[val.Length - 1] != '"' ||
            !val.Contains("\"\"")
                ? val
                : val.Substring(1, val.Length - 2).Replace("\"\"", "\"");

        /// <summary>
        /// Formats as "type (code) - value"; for example type X, code 5 and value v give "X (5) -
        /// v".
        /// </summary>
        internal static string ErrorToCaption(CellError err) => $"{err.type} ({err.code}) - {err.value}";

        /// <summary>
        /// Shared style presets. Heading1 and Summary1 are set up the same way (bold, no indent).
        /// Every caller gets the same instance, so changing a property on one changes it for every
        /// use.
        /// </summary>
        private static readonly LineItemStyle LineItemStyleNormal = new LineItemStyle { indent = 2 };
        private static readonly LineItemStyle LineItemStyleHeading1 = new LineItemStyle { bold = true };
        private static readonly LineItemStyle LineItemStyleHeading2 = new LineItemStyle { indent = 1 };
        private static readonly LineItemStyle LineItemStyleHeading3 = new LineItemStyle { italic = true, indent = 2 };
        private static readonly LineItemStyle LineItemStyleSummary1 = new LineItemStyle { bold = true };
        private static readonly LineItemStyle LineItemStyleSummary2 = new LineItemStyle { bold = true, indent = 1 };
        private static readonly LineItemStyle LineItemStyleSummary3 = new LineItemStyle { bold = true, indent = 2 };

        /// <summary>
        /// Numeric ids become long so they match numeric keys. NumberStyles.Integer allows a sign
        /// and surrounding whitespace, so " 42" gives 42L. Text that is not numeric, or a number
        /// outside the long range, comes back as the original string.
        /// </summary>
        internal static object AsExpressionKeyValue(string id)
        {
            if (!long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var longId))
            {
                return id;
            }

            return longId;
        }

        /// <summary>
        /// Only the first row of mut is compared with the error's tuple. An empty mut throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal static bool IsCellMatch(object[][] mut, CellError err) =>
            TalmeVio.Collections.IList.Equals<object>(mut[0], err.tuple);

        /// <summary>
        /// Returns a yyyy-MM-dd string when the input can be read as a date; otherwise it returns
        /// the input unchanged. This includes null, int, DateTime and text that cannot be parsed.
        /// </summary>
        internal static object ConvertExcelDate(object o)
        {
            DateTime? dt = null;
            // A double is treated as an OLE Automation serial date. DateTime.FromOADate throws
            // ArgumentException for values outside its supported range.
            if (o is double value)
                dt = DateTime.FromOADate(value);
            else if (o is string str)
            {
                // Numeric text is tried as a serial number first, so "2" means serial day 2 and
                // not a date string. NumberStyles.Any with the invariant culture also accepts
                // thousands separators and currency symbols.
                if (double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var oaDate))
                    dt = DateTime.FromOADate(oaDate);
                else if (DateTime.TryParse(str, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsedDate) ||
                         DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
                    dt = parsedDate;
            }

            return dt?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? o;
        }

        internal static long ObjToLong(object obj)
        {
            // Only long, int and string are converted. Null matches no type pattern and falls to
            // the default branch.
            switch (obj)
            {
                case long l:
                    return l;
                case int i:
                    return i;
                case string s:
                    // Throws FormatException for text that is not numeric and OverflowException
                    // beyond the long range.
                    return long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
                default:
                    // Other numeric types, such as short or double, are rejected here too.
                    throw new ArgumentException($"Can not convert {obj} to a long.");
            }
        }

        /// <summary>
        /// Walks the member tree depth-first and yields each child's captions before its parent's
        /// caption. Each caption is padded with as many spaces as its level number. Example: a
        /// parent at level 0 with one child at level 1 yields " Child" and then "Parent".
        /// </summary>
        internal static IEnumerable<string> GetIndentedMemberCaptions(IReadOnlyList<Member> members)
        {
            foreach (var member in members)
            {
                // LevelNumber and Caption are read through the IMember<string> interface.
                IMember<string> imem = member;
                if (member.children != null)
                {
                    foreach (var caption in GetIndentedMemberCaptions(member.children))
                    {
                        yield return caption;
                    }
                }

                yield return new string(' ', imem.LevelNumber) + imem.Caption;
            }
        }

        /// <summary>
        /// The name is appended unencoded to a fixed SAML front-door base address.
        /// </summary>
        internal static UserAuthenticationConfiguration.SsoEndpoint CreateSamlSsoEndpoint(string name) =>
            new UserAuthenticationConfiguration.SsoEndpoint(name, "https://sdp.dorrilia.com/frontdoor/saml/" + name);


        /// <summary>
        /// Static, so the clients are shared by all accessor instances and threads. It is a
        /// concurrent dictionary, so adds from several threads don't corrupt it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, GraphQLHttpClient> _graphQLClients =
            new ConcurrentDictionary<string, GraphQLHttpClient>();

        /// <summary>
        /// Adds items under parent, or at the top when parent is null and the list allows it, and
        /// returns the items as the server reports them. The target list is the one at the level
        /// just below the parent.
        /// </summary>
        private ListItem[] AddListItems(Connection conn, string hierarchy, string parent,
            (string name, string code)[] items)
        {
            var hierProps = GetHierProp(conn, hierarchy, "ANA_ID");
            var hierarchyLongId = ParseEntityLongId(hierProps);
            
            var parentMemberProps = GetMemberProp(conn, parent, "LEVEL_NUMBER");
            // Example: a parent at level 1 puts the new items into the list for level 2.
            var childLevelNumber = int.Parse(parentMemberProps, CultureInfo.InvariantCulture) + 1;
            var entityListProperties = GetLevelListProperties(conn, hierarchy, childLevelNumber);

            dynamic parameter = new ExpandoObject();

            string query;
            if (entityListProperties.isNumberedList)
            {
                // The numbered-list input carries the list id, the codes and an item count. The
                // general-list input instead carries entityLongId, a position and name/code
                // objects.
                parameter.listEntityLongId = entityListProperties.entityLongId;
                // Numbered lists take only codes. Items with a null code send no code, names are
                // ignored, and the item count covers every requested item.
                var codes = items.Where(item => item.code != null).Select(item => item.code).ToArray();
                parameter.codes = codes;
                parameter.numberOfItems = items.Length;

                query = @"mutation AddListItems($addItemsInput: AddItemsToNumberedListInput!)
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
                        }";
            }
            else
            {
                // New items go at the end of the list.
                parameter.entityLongId = entityListProperties.entityLongId;
                parameter.insertPosition = "END";
                // Items with a null code are sent with only a name, so the code field is left out
                // and not sent as null.
                object[] itemsObj = items.Select(item =>
                        item.code != null ? (object)new { name = item.name, code = item.code } : new { name = item.name })
                    .ToArray();
                parameter.items = itemsObj;

                query = @"mutation AddListItems($addItemsInput: AddListItemsInput!)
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
                        }";
            }

            // The level-0 list decides whether a parent is required. When it has a top level,
            // items can't be added without a parent.
            var parentProp = GetLevelListProperties(conn, hierarchy, 0);
            if (parentProp.HasTopLevel && parent == null)
            {
                throw new InvalidOperationException("Member must have a parent.");
            }

            // Only set a parent if passed.
            if (parent != null)
            {
                // The parent's MEMBER_KEY, parsed as an entity id, says where the new items
                // attach.
                var parentKey = ParseEntityLongId(GetMemberProp(conn, parent, "MEMBER_KEY"));
                parameter.parentEntityLongId = parentKey;
            }

            // The property name must match the $addItemsInput variable in both mutation texts.
            var vars = new { addItemsInput = (ExpandoObject)parameter };

            IAddListItemsResponse result;
            // The response type has to match the mutation chosen above because the result field
            // names differ. Both types expose their items through IAddListItemsResponse.
            if (entityListProperties.isNumberedList)
            {
                AddNumberedListItemsResponse response =
                    ExecuteGraphQLQuery<AddNumberedListItemsResponse>(conn, query, vars).Data;
                result = response;
            }
            else
            {
                AddListItemsResponse response = ExecuteGraphQLQuery<AddListItemsResponse>(conn, query, vars).Data;
                result = response;
            }

            return result.Result.Items;
        }


        /// <summary>
        /// Resolves a level unique name to its hierarchy and level number, then reuses the overload
        /// that works by number.
        /// </summary>
        private List GetLevelListProperties(Connection conn, string levelUniqueName)
        {
            var levelProps = GetLevelProps(conn, levelUniqueName);
            var hierUniqueName = levelProps["HIERARCHY_UNIQUE_NAME"];
            var levelNumber = int.Parse(levelProps["LEVEL_NUMBER"], CultureInfo.InvariantCulture);


            return GetLevelListProperties(conn, hierUniqueName, levelNumber);
        }

        /// <summary>
        /// The list id comes from the member class of the first member at the level, so the level
        /// must contain at least one member. If it has none, FirstOrDefault returns null and
        /// reading memberClassId throws.
        /// </summary>
        private List GetLevelListProperties(Connection conn, string hierarchyUniqueName, int levelNumber)
        {
            var member = GetHierarchyMemberNavigator(conn, hierarchyUniqueName).GetMembersAtLevel(levelNumber)
                .FirstOrDefault();
            var memberClassId = member.memberClassId;

            var (entityClass, entityId) = GetEntityInfo(memberClassId);
            // For entity class 109 the id is looked up through GetSubsetProperties and replaced by
            // the subset's list id, so GetListProperties is always handed a list id.
            if (entityClass == 109)
            {
                var subsetProps = GetSubsetProperties(conn, ParseEntityLongId(memberClassId));
                memberClassId = subsetProps.list.entityLongId.ToString(CultureInfo.InvariantCulture);
            }

            var listProps = GetListProperties(conn, ParseEntityLongId(memberClassId));
            return listProps;
        }

        /// <summary>
        /// Cache-first read of a list's metadata. Entries go in the Levels schema under "List" plus
        /// the id, for example "List123", on the connection chosen by
        /// GetConnectionForHierarchyLevelCache.
        /// </summary>
        private List GetListProperties(Connection conn, long entityLongId)
        {
            // cache
            var cacheId = Schemas.Levels;
            var cacheTargetConn = GetConnectionForHierarchyLevelCache(conn);
            PolicyItem cachePolicy = GetCachePolicy(cacheTargetConn, cacheId);
            var key = "List" + entityLongId.ToString(CultureInfo.InvariantCulture);

            if (_UserCache.TryGetValue(cacheTargetConn, cacheId, key, cachePolicy, out List list))
            {
                return list;
            }

            var variables = new
            {
                entityLongId
            };

            const string query = @"query GetListMetadata($entityLongId: EntityLongID)
                        { 
                            lists(entityLongId: $entityLongId)
                            {
                                name
                                entityLongId
                                isNumberedList
                                topLevel
                                properties
                                {
                                    name
                                    entityLongId
                                    formula
                                    format
                                    {
                                        dataType
                                        ... on ListFormat
                                        {
                                            list
                                            {
                                                entityLongId
                                                name
                                                topLevel
                                            }
                                        }
                                    }
                                 }
                            }
                        }";

            // Only the first list returned is used.
            var response = ExecuteGraphQLQuery<ListsResponse>(conn, query, variables).Data.Lists;
            list = response.FirstOrDefault();

            if (list == null)
            {
                // An id the server doesn't know fails here and leaves nothing in the cache.
                throw new ArgumentException(string.Format("Could not find the entity {0}", entityLongId));
            }

            TryCacheValue(cacheTargetConn, cachePolicy, cacheId, key, list);

            return list;
        }

        /// <summary>
        /// Batch form of GetListProperties. The result array follows the order of the input ids.
        /// Cached entries are filled in directly, and all misses are fetched in a single query.
        /// </summary>
        private List[] GetListsProperties(Connection conn, IEnumerable<long> entityLongIds)
        {
            // cache
            var cacheId = Schemas.Levels;
            var cacheTargetConn = GetConnectionForHierarchyLevelCache(conn);
            PolicyItem cachePolicy = GetCachePolicy(cacheTargetConn, cacheId);

            var entityLongIdsArray = entityLongIds.ToArray();
            var uncachedEntityIds = new List<long>();
            var cachedItems = new List[entityLongIdsArray.Length];

            for (int i = 0; i < entityLongIdsArray.Length; i++)
            {
                long listId = entityLongIdsArray[i];
                var key = "List" + listId.ToString(CultureInfo.InvariantCulture);

                if (_UserCache.TryGetValue(cacheTargetConn, cacheId, key, cachePolicy, out List list))
                {
                    cachedItems[i] = list;
                }
                else
                {
                    uncachedEntityIds.Add(listId);
                }
            }

            // Get uncached items, add to parameter arr and cache it.
            if (uncachedEntityIds.Count > 0)
            {
                var variables = new
                {
                    entityLongIds = uncachedEntityIds.ToArray()
                };

                const string query = @"query GetListMetadata($entityLongIds: [EntityLongID!])
                        { 
                            lists(entityLongIds: $entityLongIds)
                            {
                                name
                                entityLongId
                                isNumberedList
                                topLevel
                                properties
                                {
                                    name
                                    entityLongId
                                    formula
                                    format
                                    {
                                        dataType
                                        ... on ListFormat
                                        {
                                            list
                                            {
                                                entityLongId
                                                name
                                                topLevel
                                            }
                                        }
                                    }
                                 }
                            }
                        }";

                var response = ExecuteGraphQLQuery<ListsResponse>(conn, query, variables).Data.Lists;

                foreach (var list in response)
                {
                    var id = list.entityLongId;
                    var key = "List" + id.ToString(CultureInfo.InvariantCulture);

                    TryCacheValue(cacheTargetConn, cachePolicy, cacheId, key, list);

                    // We have to maintain the order of the original array.
                    // We'll keep track of the item's index to re order the results.
                    int index = Array.IndexOf(entityLongIdsArray, id);
                    cachedItems[index] = list;
                }
            }

            return cachedItems;
        }

        /// <summary>
        /// Cache-first read of a subset, kept in the Sets schema under "ListSubset" plus the id.
        /// The query also pulls the subset's list metadata, so callers can get the list id without
        /// a second request.
        /// </summary>
        private ListSubset GetSubsetProperties(Connection conn, long entityLongId)
        {
            // cache
            var cacheId = Schemas.Sets;
            var cacheTargetConn = GetConnectionForHierarchyLevelCache(conn);
            PolicyItem cachePolicy = GetCachePolicy(cacheTargetConn, cacheId);
            var key = "ListSubset" + entityLongId.ToString(CultureInfo.InvariantCulture);

            if (_UserCache.TryGetValue(cacheTargetConn, cacheId, key, cachePolicy, out ListSubset result))
            {
                return result;
            }

            var variables = new
            {
                entityLongId
            };

            const string query = @"query GetListMetadata($entityLongId: EntityLongID)
                        { 
                            subsets(entityLongId: $entityLongId)
                            {
                                name
                                entityLongId
                                list
                                {
                                name
                                entityLongId
                                isNumberedList
                                topLevel
                                properties
                                {
                                    name
                                    entityLongId
                                    formula
                                    format
                                    {
                                        dataType
                                        ... on ListFormat
                                        {
                                            list
                                            {
                                                entityLongId
                                                name
                                                topLevel
                                            }
                                        }
                                    }
                                 }
                            }
                            }
                        }";

            // Only the first subset returned is used; an empty result throws ArgumentException
            // below.
            var response = ExecuteGraphQLQuery<ListSubsetsResponse>(conn, query, variables).Data.Subsets;
            var item = response.FirstOrDefault();

            if (item == null)
            {
                throw new ArgumentException(string.Format("Could not find the entity {0}", entityLongId));
            }

            TryCacheValue(cacheTargetConn, cachePolicy, cacheId, key, item);

            return item;
        }

        /// <summary>
        /// Asks for at most one module that has a line item whose applies-to contains the
        /// dimension, and returns it. The code expects at least one match.
        /// </summary>
        private GraphQL.Module GetModuleForDimension(Connection conn, long dimensionEntityId)
        {
            var variables = new
            {
                first = 1,
                dimensionEntityId
            };

            const string query = @"query GetListMetadata($first: Int, $dimensionEntityId: EntityLongID)
                        {
                            modules(first : $first, 
                                    filter:
                                    {
                                        containsAnyLineItemsMatching:
                                        {
                                            appliesToContains : $dimensionEntityId
                                        }
                                    })
                            {
                                entityLongId
                                name
                                appliesTo
                                {
                                    entityLongId
                                    name
                                }
                            }
                        }";

            var response = ExecuteGraphQLQuery<GraphQL.ModulesResponse>(conn, query, variables).Data.Modules;

            return response[0];
        }

        /// <summary>
        /// Reads the id and formula of each line item in the module identified by the connection's
        /// cube value, taking only the first module returned.
        /// </summary>
        private GraphQL.LineItem[] GetLineItemsExtendedMetadata(Connection conn)
        {
            var variables = new
            {
                entityLongId = conn.Cube.Value
            };

            const string query = @"query GetModuleLineItems($entityLongId: EntityLongID)
                        {
                            modules(entityLongId : $entityLongId)
                            {
                                lineItems
                                {
                                    entityLongId
                                    formula
                                }
                            }
                        }";

            var response = ExecuteGraphQLQuery<GraphQL.ModulesResponse>(conn, query, variables).Data.Modules;

            return response[0].LineItems;
        }

        /// <summary>
        /// Sends one query or mutation to the model's /graphql address and returns the typed
        /// response. Any GraphQL error raises DataException instead.
        /// </summary>
        private GraphQLResponse<TResponse> ExecuteGraphQLQuery<TResponse>(Connection conn, string query, object variables = null)
        {
            string url = GetModelUrl(conn) + "/graphql";

            RequestConfiguration config = new RequestConfiguration();
            GraphQLHttpClient client;
            AuthenticationHeaderValue auth;

            // The request is built only to get the resolved URI, which picks the client, and the
            // authorization header. It is disposed right away and never sent.
            using (HttpRequestMessage request = CreateRequest(conn, url, config))
            {
                client = GetGraphQLClient(request.RequestUri);
                auth = request.Headers.Authorization;
            }

            var graphQLHttpRequest = new GraphQLHttpRequest2
            {
                Authorization = auth,
                Query = query
            };

            if (variables != null) graphQLHttpRequest.Variables = variables;

            // To add logging.
            graphQLHttpRequest.RequestMessageCreated +=
                (sender, e) => AddLoggingHeaders(config, e.Data);

            // Waits synchronously on the async send. Transport failures come out wrapped in
            // AggregateException.
            var response = client.SendQueryAsync<TResponse>(graphQLHttpRequest).Result;

            // Any error throws, even if the response also holds data. The messages are joined with
            // new lines.
            if (response.Errors?.Any() ?? false)
            {
                throw new DataException(response.Errors.Select(e => e.Message).Join(Environment.NewLine));
            }


            return response;
        }

        #region Discrete Query Handling

        /// <summary>
        /// Holds the state of the current query between steps. ClearState resets the query, the
        /// response and the cancel flag but keeps CurrentQueryPath.
        /// </summary>
        public class QueryStateManager : IQueryStateManager
        {
            public bool CancelCurrentOperation { get; set; }

            public IReportToTupleQueryConvertor CurrentQuery { get; set; }

            public string CurrentQueryPath { get; set; }

            public QueryResponse CurrentQueryResponse { get; set; }

            public void ClearState()
            {
                CurrentQuery = null;
                CurrentQueryResponse = null;
                CancelCurrentOperation = false;
            }
        }

        #endregion

        /// <summary>
        /// Per-operation memo of writeback lookups. Each dictionary compares its string keys
        /// ordinally, so keys that differ only in case are separate entries.
        /// </summary>
        private sealed class WritebackMetadataMemo
        {
            public string ValueHierUniqueName;
            public string MeasHierUniqueName;
            public readonly Dictionary<string, string> HierUniqueNameByMember = new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly Dictionary<string, string> KeyByMember = new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly Dictionary<string, (string DataType, string PeriodType)> MeasureTypeByMember = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
            public readonly Dictionary<string, HierarchyMembers> PicklistByMeasure = new Dictionary<string, HierarchyMembers>(StringComparer.Ordinal);
        }

        private partial class HttpRequestTimeoutMonitor : TalmeVio.Data.HttpRequestTimeoutMonitor
        {
            /// <summary>
            /// Readonly back-references to the owning accessor and its connection, assignable only
            /// in a constructor or initializer.
            /// </summary>
            private readonly DorriliaDataAccessor _accessor;
            private readonly Connection _conn;
        }
    }
}
