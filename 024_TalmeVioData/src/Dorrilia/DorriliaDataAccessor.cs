/*
 * Lists the runnable actions of a model (imports, exports, processes, and assign and copy-branch
 * simulations) and the files they need, by calling the model's HTTP JSON endpoints.
 * GetExecutableScripts serves rows from the per-user cache and, on a miss,
 * RetrieveExecutableScripts runs five listing calls in parallel and merges their rows.
 * GetExecutableScriptParameters finds one of those rows and asks the service to validate that
 * action, turning the reported files into parameter rows. Refresh-style requests POST a view
 * definition to the model's refresh URL. JsonRefreshRequest stores the returned model-definition
 * serial number under the same cube-property key that CreateRefreshRequest reads when it builds a
 * request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mime;
using System.Reflection;
using System.Threading.Tasks;
using GraphQL.Client.Abstractions.Websocket;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Data.Dorrilia.Refresh;
using TalmeVio.Features;
using TalmeVio.Security;

namespace TalmeVio.Data.Dorrilia
{
    public partial class DorriliaDataAccessor : HttpJsonDataAccessorBase, IMdqDataAccessor<Member, string>,
        ICubeDefinitionChangeDataAccessor
    {
        private const long DorriliaEntityTypeMultiplier = 1000000000L;

        // On a MemberUnique value, the dimension id appears first
        internal const int MemUn_DimPartIdx = 0;

        // On a MemberUnique value, the hierarchy id follows the dimension id
        internal const int MemUn_HierPartIdx = 1;

        // On a MemberUnique value, the name follows the hierarchy id.  There are exactly 3 parts.
        internal const int MemUn_NamePartIdx = 2;
        internal const int MemUn_PartCount = 3;
        internal const int QueryWaitInterval = 100;
        internal const int QueryTimeoutInterval = 30000;
        internal const int ScriptWaitInterval = 1000;
        internal const int ScriptTimeoutInterval = 60000;
        private IHttpClient _httpClient;
        private DorriliaSettings _settings;
        private ILaunchDarklyFeatureService _ldClient;
        private LaunchDarklyContext _ldCtx;
        private bool? _useMemberProperties;
        private bool? _useAuthGateway;
        private bool? _useAuthApiDomain;
        private string _tokenForCookies;
        private const string MeasuresDimensionName = "Line Items";
        private const string MeasuresHierarchyName = "Line Items";
        private const string MeasuresCaption = "Line Items";
        private const string ValuesDimensionName = "XL3Values";
        private const string ValuesHierarchyName = "XL3Values";
        public const string ValuesDimensionID = "XL3Values";
        internal const string ValuesDimensionCaption = "Values";
        private const string ValuesMemberID = "XL3Value";
        private const string ValuesMemberCaption = "Value";
        private readonly IQueryStateManager _queryStateManager;
        private const int DefaultMaxCellsetSize = 1000000;
        private TokenValidateResponse _tokenInfo;

        /// <summary>
        /// GraphQL selection set for a list. It asks for the list's name, id, numbering flag and
        /// top level, and for each property its name, id, formula and format data type; list-typed
        /// formats also name the list they refer to.
        /// </summary>
        private const string ListSelectClause = "{\r\n                                name\r\n                                entityLongId\r\n                                isNumberedList\r\n                                topLevel\r\n                                properties\r\n                                {\r\n                                    name\r\n                                    entityLongId\r\n                                    formula\r\n                                    format\r\n                                    {\r\n                                        dataType\r\n                                        ... on ListFormat\r\n                                        {\r\n                                            list\r\n                                            {\r\n                                                entityLongId\r\n                                                name\r\n                                                topLevel\r\n                                            }\r\n                                        }\r\n                                    }\r\n                                 }\r\n                            }";

        public override List<Dictionary<string, string>> GetExecutableScripts(Connection Conn)
        {
            // The cache is checked first, so the actions are fetched over the network only on a
            // miss. The fetched rows are then cached, keyed on CALROTIA_UNIQUE_NAME.
            if (!_UserCache.TryGetValues(Conn, Properties.ExecutableScript.SchemaGuid,
                    GetCachePolicy(Conn, Properties.ExecutableScript.SchemaGuid),
                    out List<Dictionary<string, string>> executableScripts))
            {
                // On a miss the five listings run in parallel. The call throws only when every one
                // of them fails, so a partial failure still fills the cache with the rows that did
                // arrive.
                executableScripts = RetrieveExecutableScripts(Conn);
                TryCacheOlapRowset(Conn, Properties.ExecutableScript.SchemaGuid,
                    "CALROTIA_UNIQUE_NAME",
                    executableScripts);
            }

            return executableScripts;
        }

        public override List<Dictionary<string, string>> GetExecutableScriptParameters(Connection Conn, string ScriptName)
        {
            // Matches on the connection's database as the catalog and on the action id as the
            // script name. If several rows match, FirstOrDefault takes the first one.
            var script = GetExecutableScripts(Conn).FirstOrDefault(x =>
                x["CATALOG_NAME"] == Conn.Database.Value && x["SCRIPT_NAME"] == ScriptName);
            if (script == null)
            {
                // A script name missing from the listing for this catalog stops the call before
                // any network request is made.
                throw new InvalidOperationException($"Could not find action {ScriptName}");
            }

            // int.Parse throws if the stored type is not a whole number. A missing type and types
            // other than the two handled cases fall through to an empty parameter list.
            script.TryGetValue("ANA_SCRIPT_TYPE", out var scriptType);
            var entityType = scriptType == null ? 0 : int.Parse(scriptType);

            string url;
            switch (entityType)
            {
                // START Import Metadata
                case (int)EntityTypeCode.Import:
                    // ANA_SCRIPT_JSON holds the definition serialized by RetrieveActions. Only its
                    // id is used here, to build a URL of the form <model
                    // url>/imports/<id>/validate.
                    var import = JsonConvert.DeserializeObject<ImportDefinition>(script["ANA_SCRIPT_JSON"]);
                    url = GetModelUrl(Conn, false) + "/imports/" + import.id + "/validate";
                    break;
                // END Import Metadata

                // START Process Metadata
                case (int)EntityTypeCode.Process:
                    var process = JsonConvert.DeserializeObject<ProcessDefinition>(script["ANA_SCRIPT_JSON"]);
                    url = GetModelUrl(Conn, false) + "/processes/" + process.id + "/validate";
                    break;
                // END Process MetaData

                default:
                    url = null;
                    break;
            }

            if (url == null)
            {
                return new List<Dictionary<string, string>>();
            }

            // The validate call uses the same collaboration-actions configuration and fully
            // qualified base URL as the listing calls in RetrieveActions.
            var baseUrl = GetFqdnBaseUrl(Conn);
            var conf = ToCollaborationActionsService(RequestConfiguration.Default);
            conf.customProperties["BaseUrl"] = baseUrl;
            var validateResult = JsonRequest<ValidateResponse>(Conn, url, conf);
            // A non-empty error string in the validate reply aborts the call with a DataException
            // carrying that text, even if files were also returned.
            if (!validateResult.error.IsNullOrEmpty())
            {
                throw new Access.DataException(validateResult.error);
            }

            var results = new List<Dictionary<string, string>>();
            // A null files array counts as empty, and the single file field is appended after it.
            // For example, files [a, b] plus file c gives three rows in the order a, b, c; with
            // both empty the result is an empty list.
            var filesList = validateResult.files ?? Enumerable.Empty<ValidateResponse.File>();
            if (validateResult.file != null)
            {
                filesList = filesList.Concat(new[] { validateResult.file });
            }

            // Each file becomes a file-type parameter whose prompt repeats its name and whose
            // value is left null. The data type is the number 999, written with the invariant
            // culture.
            results.AddRange(filesList.Select(f => new Dictionary<string, string>
            {
                { "SCRIPTPARAM_NAME", f.name },
                { "SCRIPTPARAM_PROMPT", f.name },
                { "SCRIPTPARAM_VALUE", null },
                { "SCRIPTPARAM_TYPE", "SCRIPTPARAMTYPE_FILE" },
                { "SCRIPTPARAM_DATATYPE", 999.ToString(CultureInfo.InvariantCulture) }
            }));

            return results;
        }

        private string GetRefreshUrl(Connection Conn)
        {
            var path = GetModelUrl(Conn, false) + "/refresh";
            return path;
        }

        /// <summary>
        /// The workspace id comes from the connection property ANA_WORKSPACE_ID and the model id
        /// from the connection's database. The serial number is read from cube property
        /// ANA_CUBE_MODDEFSERNO.
        /// </summary>
        private RefreshRequest CreateRefreshRequest(Connection Conn)
        {
            var cubePropModDefSerialNunber = GetCubeProp(Conn, "ANA_CUBE_MODDEFSERNO");
            var workspaceId = Conn.Properties["ANA_WORKSPACE_ID"];
            var modelId = Conn.Database.Value;

            RefreshRequest modelRequest = new RefreshRequest
            {
                workspaceId = workspaceId,
                modelId = modelId
            };

            //If the ModelDefSerNumber isn't set, don't set it in the request.
            //ANA will just give us the latest model definition in the result, and the local cube will be updated to match the cube.
            if (cubePropModDefSerialNunber != null)
            {
                // The serial number is kept as a string, so parsing it with the invariant culture
                // restores it exactly. For example, "1187262773638842956" comes back unchanged. A
                // non-numeric value makes long.Parse throw.
                modelRequest.modelDefinitionSerialNumber = long.Parse(cubePropModDefSerialNunber, CultureInfo.InvariantCulture);
            }

            return modelRequest;
        }

        /// <summary>
        /// Convenience overload for replies whose system-action payload is untyped object.
        /// </summary>
        private ViewRequestSetResponse JsonRefreshRequest(Connection conn, string path, RequestConfiguration config = null)
            => JsonRefreshRequest<ViewRequestSetResponse, object>(conn, path, config);

        private ViewRequestSetResponse<TSystemAction> JsonRefreshRequest<TSystemAction>(Connection conn,
            string path, RequestConfiguration config = null)
            => JsonRefreshRequest<ViewRequestSetResponse<TSystemAction>, TSystemAction>(conn, path, config);

        /// <summary>
        /// Sends the request through JsonRequest, then records the serial number from the inner
        /// result before handing back the whole reply. A serial number of 0 leaves the stored cube
        /// property as it was.
        /// </summary>
        private TResult JsonRefreshRequest<TResult, TSystemAction>(Connection conn,
            string path, RequestConfiguration config = null)
            where TResult : ViewRequestSetResponse<TSystemAction>
        {
            var result = JsonRequest<TResult>(conn, path, config);
            var response = result.result;

            // Be careful storing the long value here.  Serializing to string and
            // passing never causes a problem, but serializing to number **can** break
            // the next request because the ModelDefSerNumber has lost precision.
            //
            // When the ID gets transmitted back in the request as a long, it needs
            // to match the modelDefinitionSerialNumber the model is currently using.
            //
            // EX:
            //    (truth) 1187262773638842956
            //    (request) 1187262773638843000
            if (response.modelDefinitionSerialNumber != 0)
            {
                var cubeProps = GetCubeProps(conn);
                // The number is written as an invariant-culture string, which keeps all digits for
                // the parse in CreateRefreshRequest.
                cubeProps["ANA_CUBE_MODDEFSERNO"] = response.modelDefinitionSerialNumber.ToString(CultureInfo.InvariantCulture);
            }

            return result;
        }

        /// <summary>
        /// Requests the model-definition view with all modules as rows and module properties as
        /// columns, builds a map from ids to labels, and reads the reply into a table. Each row
        /// then yields pairs of (module id, value) for its functional area, applied dimensions,
        /// time, version, line items and tags. This uses JsonRequest directly, so the serial number
        /// is not stored here.
        /// </summary>
        private (List<string[]> Clouds, List<string[]> Dimensions,
            List<string[]> Modules, List<string[]> LineItems) GetCustomCatalogPropsFromAPI(Connection Conn)
        {
            RefreshRequest modelRequest = CreateRefreshRequest(Conn);
            modelRequest.requestType = "VIEW_REQUEST_SET";
            modelRequest.viewRequests = new List<ViewRequest>()
            {
                new ViewRequest()
                {
                    workspaceId = modelRequest.workspaceId,
                    modelId = modelRequest.modelId,
                    columnLabelPageRequests = new List<LabelPageRequest>() { LabelPageRequest.All },
                    rowLabelPageRequests = new List<LabelPageRequest>() { LabelPageRequest.All },
                    dataPageRequests = new List<DataPageRequest>() { DataPageRequest.All },
                    viewDefinition = new Refresh.ViewDefinition()
                    {
                        type = "MODEL_DEFINITION",
                        columns = "_SYSTEM_AXIS_IDENTIFIER.MODULE_PROPERTY_NO_DASHBOARDS",
                        rows = "_SYSTEM_AXIS_IDENTIFIER.MODULE_ALL"
                    }
                }
            };

            var conf = new RequestConfiguration()
            {
                method = HttpMethod.Post,
                data = modelRequest
            };

            string path = GetRefreshUrl(Conn);
            var response = JsonRequest<ViewRequestSetResponse>(Conn, path, conf);
            var idToLabel = CreateIDToLabelMapping(response);

            var responseTable = ReadRefreshResponse(response);

            List<string[]> cloudIDMapping = new List<string[]>();
            List<string[]> dimensionIDMapping = new List<string[]>();
            List<string[]> moduleIDMapping = new List<string[]>();
            List<string[]> lineItemIDMapping = new List<string[]>();

            foreach (DataRow row in responseTable.Rows)
            {
                // The cast expects the column to hold a boxed long; any other stored type throws
                // InvalidCastException.
                var entityId = (long)row["CALROTIA_ANA_EntityLongID"];
                // Trims needed due to "Manage Module Properties Aggregated Model" action. For
                // unknown reason it has whitespaces.
                if (row["FUNCTIONAL_AREA"].ToString() != "-1")
                {
                    // "-1" marks a module with no functional area, and such a module adds no cloud
                    // pair. Any other id must be present in idToLabel, or the indexer throws
                    // KeyNotFoundException.
                    cloudIDMapping.Add(new string[] { entityId.ToString(), idToLabel[row["FUNCTIONAL_AREA"].ToString().Trim()]});
                }

                // A DBNull cell converts to "", whose split gives one empty entry that the filter
                // removes, so no pairs are added. For "Region,, Product" the entries are "Region",
                // "" and " Product"; the empty one is dropped and the trim gives "Region" and
                // "Product".
                var dims = row["APPLIES_TO"]?.ToString().Split(',')?.Where(dim => dim != "");
                foreach (var dim in dims)
                {
                    dimensionIDMapping.Add(new string[] { entityId.ToString(), dim.Trim() });
                }

                // Every row adds exactly one time pair and one version pair. Their labels are
                // looked up by id and prefixed with "Time " or "Version ", so a missing id throws.
                dimensionIDMapping.Add(new string[] { entityId.ToString(), "Time " + idToLabel[row["LEAF_PERIOD_TYPE"].ToString().Trim()] });
                dimensionIDMapping.Add(new string[] { entityId.ToString(), "Version " + idToLabel[row["VERSION_SELECTION"].ToString().Trim()] });

                // Comma-separated entries from MODULE_LINE_ITEMS go into the list returned in the
                // Modules slot, after the same split, filter and trim as the dimensions.
                var modules = row["MODULE_LINE_ITEMS"]?.ToString().Split(',')?.Where(dim => dim != "");
                foreach (var module in modules)
                {
                    moduleIDMapping.Add(new string[] { entityId.ToString(), module.Trim() });
                }

                // Tags go into the list returned in the LineItems slot.
                var tags = row["TAGS"]?.ToString().Split(',')?.Where(dim => dim != "");
                foreach (var tag in tags)
                {
                    lineItemIDMapping.Add(new string[] { entityId.ToString(), tag.Trim() });
                }
            }

            return (cloudIDMapping, dimensionIDMapping, moduleIDMapping, lineItemIDMapping);
        }

        /// <summary>
        /// Create a mapping of Dorrilia ID to the corresponding label
        /// </summary>
        /// <param name="response">response from which the IDs and labels are extracted</param>
        /// <returns>dictionary where the keys are ID and the values are corresponding labels</returns>
        private Dictionary<string, string> CreateIDToLabelMapping(ViewRequestSetResponse response)
        {
            var idToLabel = new Dictionary<string, string>();

            // Only the first view-request result is read. The reply must contain at least one,
            // because FirstOrDefault yields null on an empty list and the member access that
            // follows would then throw.
            var selectorLabelPages = response.result.viewRequestResults.FirstOrDefault().selectorLabelPages;
            foreach (var currentPage in selectorLabelPages)
            {
                // Pairs the page's first id array with its first label array by position. Zip
                // stops at the shorter array: ids [11, 12, 13] with labels ["A", "B"] give 11→A
                // and 12→B, and 13 is left out.
                var zippedPages = currentPage.entityLongIDs.FirstOrDefault().Zip(currentPage.labels.FirstOrDefault(),
                    (id, label) => new { id, label });

                foreach (var entry in zippedPages)
                {
                    // Uses the indexer rather than Add, so an id that appears on a later page
                    // overwrites the earlier label instead of throwing.
                    idToLabel[entry.id.ToString()] = entry.label;
                }
            }

            return idToLabel;
        }

        /// <summary>
        /// Reads actions from the model-definition view instead of the actions service. It goes
        /// through JsonRefreshRequest, so the serial number is also updated. Rows get no script
        /// type or JSON, so GetExecutableScriptParameters would return no parameters for them.
        /// </summary>
        private List<Dictionary<string, string>> _RetrieveExecutableScripts(Connection Conn)
        {
            RefreshRequest modelRequest = CreateRefreshRequest(Conn);
            modelRequest.requestType = "VIEW_REQUEST_SET";
            modelRequest.viewRequests = new List<ViewRequest>()
            {
                new ViewRequest()
                {
                    workspaceId = modelRequest.workspaceId,
                    modelId = modelRequest.modelId,
                    columnLabelPageRequests = new List<LabelPageRequest>() { LabelPageRequest.All },
                    rowLabelPageRequests = new List<LabelPageRequest>() { LabelPageRequest.All },
                    dataPageRequests = new List<DataPageRequest>() { DataPageRequest.All },
                    viewDefinition = new Refresh.ViewDefinition()
                    {
                        type = "MODEL_DEFINITION",
                        columns = "_SYSTEM_AXIS_IDENTIFIER.ACTION_PROPERTY",
                        rows = "_SYSTEM_AXIS_IDENTIFIER.ACTION_WITH_HEADING"
                    }
                }
            };

            var conf = new RequestConfiguration()
            {
                method = HttpMethod.Post,
                data = modelRequest
            };

            string path = GetRefreshUrl(Conn);
            var response = JsonRefreshRequest(Conn, path, conf);

            var result = new List<Dictionary<string, string>>();
            var responseTable = ReadRefreshResponse(response);

            var executableScripts = new HashSet<int>
            {
                (int)EntityTypeCode.Process,
                (int)EntityTypeCode.Import,
                (int)EntityTypeCode.Export,
                (int)EntityTypeCode.OtherAction
            };

            foreach (DataRow row in responseTable.Rows)
            {
                var entityId = (long)row["CALROTIA_ANA_EntityLongID"];
                // The entity type is derived from the long id by GetEntityInfo. Only the four
                // action types in the set are kept, and other entities in the view are skipped.
                var (type, _) = GetEntityInfo(entityId);

                if (!executableScripts.Contains(type))
                {
                    continue;
                }

                var metadata = CreateMetadataDictionary();
                metadata["CATALOG_NAME"] = Conn.Database.Value;
                metadata["CUBE_NAME"] = String.Empty;
                metadata["SCRIPT_NAME"] = row["CALROTIA_ANA_EntityLongID"].ToString();
                metadata["DISPLAY_FOLDER"] = GetEntityTypeCaption(type);
                metadata["SCRIPT_CAPTION"] = row["CALROTIA_ANA_EntityLabel"]?.ToString();
                // With an empty cube name the key has two colons, for example "M1::118".
                // RetrieveExecutableScripts instead writes "M1:118".
                metadata["CALROTIA_UNIQUE_NAME"] =
                    $"{metadata["CATALOG_NAME"]}:{metadata["CUBE_NAME"]}:{metadata["SCRIPT_NAME"]}";

                result.Add(metadata);
            }

            return result;
        }

        private List<Dictionary<string, string>> RetrieveExecutableScripts(Connection Conn)
        {
            // The base URL is resolved once, before the parallel loop, and captured by every
            // fetch.
            var baseUrl = GetFqdnBaseUrl(Conn);

            var functions = new List<Func<List<Dictionary<string, string>>>>
            {
                () => RetrieveActions<ImportDefinitionListResult>(Conn, "/imports", baseUrl).ToList(),
                () => RetrieveActions<ExportDefinitionListResult>(Conn, "/exports", baseUrl).ToList(),
                () => RetrieveActions<ProcessDefinitionListResult>(Conn, "/processes", baseUrl).ToList(),
                () => RetrieveActions<AssignDefinition>(Conn, "application/vnd.actions.v1.assign+json", "ASSIGN", baseUrl),
                () => RetrieveActions<CopyBranchDefinition>(Conn, "application/vnd.actions.v1.copybranch+json",
                    "COPY_BRANCH", baseUrl)
            };

            // Concurrent bags are used because Parallel.ForEach adds results and exceptions from
            // several threads at once.
            ConcurrentBag<List<Dictionary<string, string>>> results = new ConcurrentBag<List<Dictionary<string, string>>>();
            ConcurrentBag<Exception> exceptions = new ConcurrentBag<Exception>();

            Parallel.ForEach(functions, action =>
            {
                try
                {
                    List<Dictionary<string, string>> result = action();
                    results.Add(result);
                }
                catch (Exception e)
                {
                    exceptions.Add(e);
                }
            });

            // Each successful fetch adds a list even when that list is empty, so the count is zero
            // only when all five fetches threw.
            if (results.Count == 0)
            {
                throw new AggregateException("Error retrieving scripts.", exceptions);
            }

            if (exceptions.Count > 0)
            {
                // Partial failures are only logged, and the successful listings are still returned
                // and cached.
                foreach (var exception in exceptions)
                {
                    _logger.Error(exception, "Error retrieving script.");
                }
            }

            // A ConcurrentBag has no fixed order, so the order of rows can differ between calls.
            var finalResults = results.SelectMany(x => x).ToList();

            foreach (var field in finalResults)
            {
                // Overwrites any earlier key with catalog:script. For example, catalog "M1" and
                // action id "118" give "M1:118".
                field["CALROTIA_UNIQUE_NAME"] = $"{field["CATALOG_NAME"]}:{field["SCRIPT_NAME"]}";
            }

            return finalResults;
        }

        /// <summary>
        /// Lists imports, exports or processes under the model URL. Each action becomes a row whose
        /// type and folder come from its id.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveActions<T>(Connection Conn, string path, string baseUrl)
            where T : ActionDefinitionListResult
        {
            var url = GetModelUrl(Conn, false) + path;
            var conf = ToCollaborationActionsService(RequestConfiguration.Default);
            conf.customProperties["BaseUrl"] = baseUrl;
            var cloned = new Connection();
            cloned.CopyFrom(Conn);

            var res = JsonRequest<T>(Conn, url, conf);
            return res.actions.Select(x =>
            {
                var (type, _) = GetEntityInfo(x.id);
                var folder = GetEntityTypeCaption(type);
                var metadata = CreateMetadataDictionary();
                metadata["CATALOG_NAME"] = Conn.Database.Value;
                metadata["CUBE_NAME"] = string.Empty;
                metadata["SCRIPT_NAME"] = x.id;
                metadata["DISPLAY_FOLDER"] = folder;
                metadata["SCRIPT_CAPTION"] = x.name;
                // Stored as an invariant string so that GetExecutableScriptParameters can parse it
                // back to choose the import or process validate endpoint.
                metadata["ANA_SCRIPT_TYPE"] = type.ToString(CultureInfo.InvariantCulture);
                metadata["ANA_SCRIPT_SUBTYPE"] = null;
                // The full definition is kept so that the parameter lookup can recover the action
                // id without listing the actions again.
                metadata["ANA_SCRIPT_JSON"] = JsonConvert.SerializeObject(x);
                return metadata;
            }).ToList();
        }

        /// <summary>
        /// Lists assign or copy-branch simulations. The type string picks the path and filter, and
        /// the accept header selects the matching media type.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveActions<T>(Connection Conn, string accept, string type,
            string baseUrl) where T : ActionDefinition
        {
            // Both supported types use /simulations and differ only in the q and contains filters.
            // Any other type string throws ArgumentOutOfRangeException before a request is sent.
            var (path, query) = type switch
            {
                // START Action Metadata
                "ASSIGN" => ("/simulations", new Dictionary<string, string>
                {
                    { "q", "type==\"ASSIGN\"" },
                    { "contains", "type=\"ASSIGN\"" }
                }),
                "COPY_BRANCH" => ("/simulations", new Dictionary<string, string>
                {
                    { "q", "type==\"COPY_BRANCH\"" },
                    { "contains", "type=\"COPY_BRANCH\"" }
                }),
                _ => throw new ArgumentOutOfRangeException(nameof(type))
            };

            // The folder caption is taken from the type string once and shared by every row. These
            // rows set no script type or JSON.
            var folder = GetEntityTypeCaption(type);

            var url = GetModelUrl(Conn, false) + path;
            var conf = ToCollaborationActionsService(RequestConfiguration.Default);
            conf.customProperties["BaseUrl"] = baseUrl;
            conf.accept = accept;
            conf.query = query;
            var cloned = new Connection();
            cloned.CopyFrom(Conn);

            var res = JsonRequest<ActionDefinitionListResult<T>>(Conn, url, conf);
            return res.actions.Select(x =>
            {
                var metadata = CreateMetadataDictionary();
                metadata["CATALOG_NAME"] = Conn.Database.Value;
                metadata["CUBE_NAME"] = String.Empty;
                metadata["SCRIPT_NAME"] = x.id;
                metadata["DISPLAY_FOLDER"] = folder;
                metadata["SCRIPT_CAPTION"] = x.name;
                return metadata;
            }).ToList();
            // END Action Metadata
        }

        /// <summary>
        /// Script instructions go to the typed ExecuteNonQuery overload. Every other instruction
        /// falls back to the base class.
        /// </summary>
        public override object ExecuteNonQuery(Connection Conn, CustomInstruction Instruction)
        {
            if (Instruction is ExecutableScriptInstruction execInstr)
            {
                return ExecuteNonQuery(Conn, execInstr);
            }

            return base.ExecuteNonQuery(Conn, Instruction);
        }
    }
}
