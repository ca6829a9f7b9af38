using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Dorrilia
{
    /// <summary>
    /// Entity types of actions: the part of an entity long id above DorriliaEntityTypeMultiplier
    /// (see GetEntityInfo).
    /// </summary>
    internal enum EntityTypeCode
    {
        Import = 112,
        Export = 116,
        OtherAction = 117,
        Process = 118
    }

    /// <summary>
    /// DIMENSION_TYPE of the dimensions this accessor lists. The numbers are the MD_DIMTYPE ones,
    /// so DimensionTypeFromProvider reads time as Date and line items as Measures.
    /// </summary>
    internal enum DorriliaDimType
    {
        Time = 1,
        LineItem = 2,
        List = 3
    }

    /// <summary>
    /// Where requests go (model, module and view paths, base URLs) and the model's metadata
    /// rowsets: modules as cubes, with their dimensions, views and member properties.
    /// </summary>
    public partial class DorriliaDataAccessor
    {
        /// <summary>The line items dimension's entity id (see DimensionTypeIds).</summary>
        private const string LineItemsDimensionId = "20000000012";

        private static string ValuesHierarchyUniqueName => FixUniqueNameParts(ValuesDimensionName, ValuesHierarchyName);

        /// <summary>The environment's own base URL: workspace and model lists and sign-in go there.</summary>
        private string DefaultBaseUrl => CurrentEnvironment.BaseUrl;

        /// <summary>
        /// The base URL a request names (its BaseUrl property); else, with UseDataCenterBaseUrl, the
        /// data center of the model's workspace (the catalog's ANA_WORKSPACE_BASE_URL); else the
        /// environment's.
        /// </summary>
        private string GetPrivateBaseUrl(Connection conn, RequestConfiguration config)
        {
            if (config?.customProperties != null && config.customProperties.TryGetValue("BaseUrl", out var baseUrl) && !baseUrl.IsNullOrEmpty())
                return baseUrl;

            if (UseDataCenterBaseUrl && conn != null && !(conn.Database?.Value).IsNullOrEmpty() &&
                GetCatalogProps(conn).TryGetValue("ANA_WORKSPACE_BASE_URL", out var workspaceUrl) && !workspaceUrl.IsNullOrEmpty())
                return workspaceUrl;

            return DefaultBaseUrl;
        }

        /// <summary>
        /// The path of the connection's model (its catalog) in its workspace, for example
        /// "workspaces/W/models/M"; with withCustomer, "customers/C/workspaces/W/models/M".
        /// </summary>
        private string GetModelUrl(Connection conn, bool withCustomer = false)
        {
            var catalog = GetCatalogProps(conn);
            if (!conn.Properties.TryGetValue("ANA_WORKSPACE_ID", out var workspaceId))
                workspaceId = catalog["ANA_WORKSPACE_ID"];

            var path = $"workspaces/{workspaceId}/models/{conn.Database.Value}";
            return withCustomer ? $"customers/{catalog["ANA_CUSTOMER_ID"]}/{path}" : path;
        }

        /// <summary>The path of the connection's module (its cube) in its model.</summary>
        private string GetModuleUrl(Connection conn, bool withCustomer = false)
        {
            return GetModelUrl(conn, withCustomer) + "/modules/" + conn.Cube.Value;
        }

        /// <summary>
        /// A view's path under its module, with the page selections (filterKeys) as a query when
        /// there are any.
        /// </summary>
        private string GetViewDefinitionUrl(Connection conn, string viewId, string[] filterKeys)
        {
            var url = "views/" + viewId;
            if (filterKeys != null && filterKeys.Length > 0)
                url += "?pages=" + Uri.EscapeDataString(string.Join(",", filterKeys));
            return url;
        }

        private ViewDefinitionPrivate GetViewDefinitionPrivate(Connection conn, string viewId, string[] filterKeys)
        {
            var config = ToPrivateApi(MakeConfig(conn));
            return JsonRequest<ViewDefinitionPrivate>(conn, GetModuleUrl(conn) + "/" + GetViewDefinitionUrl(conn, viewId, filterKeys), config);
        }

        /// <summary>
        /// A report laid out as the view is: its page dimensions on pages with their selected item,
        /// its column and row dimensions with the members their tuples hold.
        /// </summary>
        private Report BuildReportPrivate(Connection conn, ViewDefinitionPrivate viewDefinition)
        {
            var report = new Report { Connection = conn };
            var axes = viewDefinition.axes;

            foreach (var page in axes?.pages?.pageAxes ?? new ViewPageDimensionDefinitionPrivate[0])
                AddViewDimension(conn, report, Axes.Pages, page.dimension, new[] { page.selectedItem });

            foreach (var (axis, definition) in new[] { (Axes.Columns, axes?.columns), (Axes.Rows, axes?.rows) })
            {
                if (definition?.dimensions == null)
                    continue;

                for (int i = 0; i < definition.dimensions.Length; i++)
                {
                    // The last dimension's item may carry a surrogate after a tab; the first member is the one selected.
                    var keys = (definition.items ?? new string[0][]).Where(t => t.Length > i).Select(t => t[i].Split('\t')[0]).Distinct();
                    AddViewDimension(conn, report, axis, definition.dimensions[i], keys);
                }
            }

            return report;
        }

        private void AddViewDimension(Connection conn, Report report, Axes axis, string dimensionId, IEnumerable<string> keys)
        {
            var hierarchy = GetHierarchies(conn).FirstOrDefault(h => h["ANA_ID"] == dimensionId);
            if (hierarchy == null)
            {
                _logger.Warning("Could not find the view's dimension {dimensionId} in cube {cube}", dimensionId, conn.Cube.Value);
                return;
            }

            var hierUn = hierarchy["HIERARCHY_UNIQUE_NAME"];
            var dim = InitDimension(conn, hierUn);
            foreach (var key in keys)
                dim.MemberSelections.Add(new MemberSelection(InitMember(conn, GetMemberUniqueName(hierUn, key)), MemberSelectionType.Member));

            report.Axes[axis].Dimensions.Add(dim);
        }

        /// <summary>
        /// A view fixes its layout: each of its dimensions is moved, in the view's order, to the
        /// view's axis in the report.
        /// </summary>
        private static void SetupReportFromView(Report report, Report viewReport)
        {
            foreach (var axis in new[] { Axes.Pages, Axes.Columns, Axes.Rows })
            {
                foreach (var viewDim in viewReport.Axes[axis].Dimensions)
                {
                    if (report.TryFindDimension(viewDim.UniqueName, out var dim))
                        dim.Move(axis);
                }
            }
        }

        /// <summary>The model's modules, one cube each, keyed by module id. The module's JSON is kept for its dimensions and views.</summary>
        private List<Dictionary<string, string>> RetrieveCubes(Connection conn)
        {
            var config = ToPrivateApi(MakeConfig(conn));
            var response = JsonRequest<ModulesPrivateResponse>(conn, GetModelUrl(conn) + "/modules", config);

            var cubes = new List<Dictionary<string, string>>();
            foreach (var module in response.items ?? new ModulePrivate[0])
            {
                var cube = CreateMetadataDictionary();
                cube["CATALOG_NAME"] = conn.Database.Value;
                cube["CUBE_NAME"] = module.id;
                cube["CUBE_CAPTION"] = module.name;
                cube["CUBE_TYPE"] = "CUBE";
                cube["DESCRIPTION"] = null;
                cube["LAST_DATA_UPDATE"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                cube["IS_WRITE_ENABLED"] = BoolToSchemaString(true);
                cube["IS_DRILLTHROUGH_ENABLED"] = BoolToSchemaString(false);
                cube["ANA_MODULE_JSON"] = JsonConvert.SerializeObject(module);
                cubes.Add(cube);
            }

            return cubes;
        }

        private ModulePrivate GetModule(Connection conn) => JsonConvert.DeserializeObject<ModulePrivate>(GetCubeProp(conn, "ANA_MODULE_JSON"));

        /// <summary>
        /// The module's dimensions, one hierarchy each named as the dimension, plus Line Items (the
        /// measures) when the module does not list them and the one-member XL3Values dimension.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveDimensions(Connection conn)
        {
            var dims = (GetModule(conn).dimensions ?? new ModuleDimensionPrivate[0]).Select(d => (d.id, d.name, d.memberCount)).ToList();
            if (!dims.Any(d => d.id == LineItemsDimensionId))
                dims.Add((LineItemsDimensionId, MeasuresDimensionName, 0));
            dims.Add((ValuesDimensionID, ValuesDimensionName, 1));

            var result = new List<Dictionary<string, string>>();
            foreach (var (id, name, memberCount) in dims)
            {
                var type = id == LineItemsDimensionId ? DorriliaDimType.LineItem
                    : DimensionTypeIds.TryGetValue(id, out var dimType) && dimType == DimensionTypes.Date ? DorriliaDimType.Time
                    : DorriliaDimType.List;

                var row = CreateMetadataDictionary();
                row["CATALOG_NAME"] = conn.Database.Value;
                row["CUBE_NAME"] = conn.Cube.Value;
                row["DIMENSION_NAME"] = name;
                row["DIMENSION_UNIQUE_NAME"] = FixUniqueNamePart(name);
                row["DIMENSION_CAPTION"] = id == ValuesDimensionID ? ValuesDimensionCaption : name;
                row["DIMENSION_TYPE"] = ((int)type).ToString(CultureInfo.InvariantCulture);
                row["DIMENSION_ORDINAL"] = result.Count.ToString(CultureInfo.InvariantCulture);
                row["DEFAULT_HIERARCHY"] = FixUniqueNameParts(name, name);
                row["DESCRIPTION"] = null;
                row["ANA_ID"] = id;
                row["ANA_CARDINALITY"] = memberCount.ToString(CultureInfo.InvariantCulture);
                result.Add(row);
            }

            return result;
        }

        /// <summary>The module's saved views, named by id.</summary>
        private List<Dictionary<string, string>> RetrieveViews(Connection conn)
        {
            var result = new List<Dictionary<string, string>>();
            foreach (var view in GetModule(conn).views ?? new ModuleViewPrivate[0])
            {
                var row = CreateMetadataDictionary();
                row["CATALOG_NAME"] = conn.Database.Value;
                row["CUBE_NAME"] = conn.Cube.Value;
                row["VIEW_NAME"] = view.id;
                row["VIEW_CAPTION"] = view.name;
                row["DESCRIPTION"] = null;
                result.Add(row);
            }

            return result;
        }

        /// <summary>
        /// The list properties (from each hierarchy's ANA_DIMDEF), at hierarchy scope and named by
        /// property id as member values are; none unless member properties are in use.
        /// </summary>
        private List<Dictionary<string, string>> RetrieveMemberProperties(Connection conn)
        {
            var result = new List<Dictionary<string, string>>();
            if (!UseMemberProperties)
                return result;

            foreach (var hier in GetHierarchies(conn))
            {
                if (!hier.TryGetValue("ANA_DIMDEF", out var json) || json == null)
                    continue;

                var definition = JsonConvert.DeserializeObject<DimensionResponse>(json);
                var properties = (definition.memberClasses ?? new MemberClass[0])
                    .SelectMany(mc => mc.properties ?? new MemberClassProperty[0])
                    .GroupBy(p => p.id)
                    .Select(g => g.First());

                foreach (var prop in properties)
                {
                    var row = CreateMetadataDictionary();
                    row["CATALOG_NAME"] = conn.Database.Value;
                    row["CUBE_NAME"] = conn.Cube.Value;
                    row["DIMENSION_UNIQUE_NAME"] = hier["DIMENSION_UNIQUE_NAME"];
                    row["HIERARCHY_UNIQUE_NAME"] = hier["HIERARCHY_UNIQUE_NAME"];
                    row["LEVEL_UNIQUE_NAME"] = hier["HIERARCHY_UNIQUE_NAME"];
                    row["PROPERTY_TYPE"] = ((int)TalmeVio.Xmla.Metadata.PropertyType.Member).ToString(CultureInfo.InvariantCulture);
                    row["PROPERTY_NAME"] = prop.id;
                    row["PROPERTY_CAPTION"] = prop.name;
                    row["DATA_TYPE"] = "130";
                    row["PROPERTY_IS_VISIBLE"] = BoolToSchemaString(true);
                    result.Add(row);
                }
            }

            return result;
        }

        /// <summary>
        /// Adds which modules belong to each functional area, use each dimension and line item, and
        /// carry each tag, as JSON arrays of [module, name] pairs. The model definition is read
        /// first; when that fails, the XL3ModuleInfo cube (if the model has one) is used.
        /// </summary>
        private void AddCustomCatalogProps(Connection conn, Dictionary<string, string> props)
        {
            List<string[]> funcAreas, dimensions, lineItems, tags = null;
            try
            {
                (funcAreas, dimensions, lineItems, tags) = GetCustomCatalogPropsFromAPI(conn);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Could not read the module definitions of {conn}; using the XL3ModuleInfo cube.", conn);
                (funcAreas, dimensions, lineItems) = GetCustomCatalogPropsFromMetadataCube(conn);
            }

            void Set(string key, List<string[]> pairs)
            {
                if (pairs != null)
                    props[key] = JsonConvert.SerializeObject(pairs);
            }

            Set(Properties.Catalog.FunctionalAreas, funcAreas);
            Set(Properties.Catalog.DimensionUsage, dimensions);
            Set(Properties.Catalog.MeasureUsage, lineItems);
            Set(Properties.Catalog.Tags, tags);
        }

        /// <summary>
        /// Writes through the public data API; models on releases without it (404) are written
        /// through the mutate API.
        /// </summary>
        private string TryExecuteWritebackPublic(Connection Conn, WritebackMetadataMemo metadataMemo, IEnumerable<ValueTuple> Instructions, WritebackOptions options)
        {
            try
            {
                return ExecuteWritebackUsingDataApi(Conn, metadataMemo, Instructions, options);
            }
            catch (Exception ex) when (ex.FindException<HttpRequestExceptionWithDetails>(x => x.StatusCode == HttpStatusCode.NotFound) != null)
            {
                return ExecuteWritebackUsingMutateApi(Conn, metadataMemo, Instructions, options);
            }
        }

        /// <summary>
        /// Writes one group of cells as one mutation: for each cell, its member keys and its
        /// [current, new] values. With retryValueMismatch, a failed write is sent once more without
        /// the current values, so cells that changed meanwhile are overwritten.
        /// </summary>
        private void ExecuteWritebackUsingMutateApiGrouped(Connection Conn, WritebackMetadataMemo metadataMemo, IEnumerable<ValueTuple> Instructions, WritebackOptions options, bool retryValueMismatch)
        {
            var instructions = Instructions.ToList();

            Mutation MakeMutation(bool withCurrentValues) => new Mutation
            {
                dimensions = GetTupleForWriteback(Conn, metadataMemo, instructions[0])
                    .Select(mem => (object)GetHierProp(Conn, GetMemberHierUniqueName(Conn, metadataMemo, mem), "ANA_ID"))
                    .ToArray(),
                changes = instructions.Select(instr => new[]
                {
                    GetTupleForWriteback(Conn, metadataMemo, instr).Select(mem => (object)GetMemberKey(Conn, metadataMemo, mem)).ToArray(),
                    new[] { withCurrentValues ? instr.InitialValue : null, instr.NewValue }
                }).ToArray()
            };

            try
            {
                ExecuteWritebackUsingRefreshApi(Conn, instructions, options, MakeMutation(true));
            }
            catch (Exception ex) when (retryValueMismatch)
            {
                _logger.Warning(ex, "Writeback failed; sending it again without the cells' current values.");
                ExecuteWritebackUsingRefreshApi(Conn, instructions, options, MakeMutation(false));
            }
        }
    }
}
