/*
 * Runs report queries and relational commands against a server through JSON HTTP requests, and
 * supplies relational metadata and filter members for reports. Report execution takes one of two
 * paths: a multidimensional convertor that is held in _currentQuery while it runs, or a model
 * query serialized to XML, sent with PUT to "Query/model" and streamed into ModelQueryReader,
 * which feeds the caller's handler. When a report needs UPDATEABLE cell properties that the
 * connection cannot supply, write-security data is fetched from the server and cached per
 * connection under the security schema id. GetCachePolicy gives that schema a policy that never
 * expires, and does the same for variables and user info.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using LumenWorks.Framework.IO.Csv;

using Newtonsoft.Json;
using Serilog;
using Properties = TalmeVio.Data.Properties;

namespace TalmeVio.Data.Lordanor
{
    public partial class DataAccessor : HttpJsonDataAccessorBase, Access.IRelationalAccessor, AnalysisServices.IMdqDataAccessor<MemberInfo, int>, Access.IDataAccessor, Access.IRawDataAccessor, IDisposable
    {
        /// <summary>
        /// Executes a report and delivers its rows to Handler. The query generator is built first,
        /// but only the model-query path below uses it.
        /// </summary>
        private void ExecuteReportQueryReader(ReportDefinition.Report Report, Access.QueryReaderHandler Handler)
        {
            var qg = CreateQueryGenerator(Report);

            if (UseMultidimensionalQueryGenerator(Report))
            {
                using (_logger.DebugTimer(nameof(ExecuteReportQueryReader)))
                {
                    var queryConvertor = new ReportToTupleQueryConvertor(this, Report);
                    try
                    {
                        // _currentQuery points at the running convertor only for the duration of
                        // the call, and the finally block resets it even when the handler throws.
                        _currentQuery = queryConvertor;
                        queryConvertor.ExecuteQueryReader(Handler);
                    }
                    finally
                    {
                        _currentQuery = null;
                    }
                    // Returning here keeps the model-query request below from also being sent.
                    return;
                }
            }

            var mq = qg.CreateModelQuery(true);
            var modelQueryXml = ToXml(mq, false);

            // Fetch security data if required
            WriteSecurityData security = null;
            // security stays null unless the report asks for UPDATEABLE and the connection cannot
            // provide that property itself; the reader receives the value either way.
            if (Report.CellProperties.Contains("UPDATEABLE") && !GetConnectionSupportsProp(Report.Connection, "UPDATEABLE"))
            {
                security = GetModelWriteSecurity(Report.Connection);
            }

            var @params = new RequestConfiguration
            {
                method = HttpMethod.Put,
                data = modelQueryXml,
            };
            // Connection-specific request settings are applied after the method and body are set,
            // and before the request runs.
            ConfigureCommandRequest(@params, Report.Connection);
            _logger.Verbose("Running Json request to {path} on {conn} with model query {xml}", "Query/model", Report.Connection, modelQueryXml);

            using (_logger.DebugTimer("Running Json request to {path} on {conn}", "Query/model", Report.Connection))
            {
                this.JsonRequestStream(
                    Report.Connection,
                    "Query/model",
                    jtr => { 
                        // The reader consumes the whole response stream inside the callback, and
                        // the 0 it returns is not used by this method.
                        var jsonReader = new ModelQueryReader(this, Report, jtr, Handler, mq, security);
                        jsonReader.Read();
                        return 0;
                    },
                    @params);
            }
        }
        protected override TalmeVio.Data.Cache.PolicyItem GetCachePolicy(Connection Conn, Guid Schema)
        {
            //Security must never time out so the value is valid forever.
            //Variables are always rechecked so this also saves a lot of round trips to the server.
            if (Schema == Properties.Lordanor.Catalog.SecuritySchemaGuid || Schema == Access.Schemas.Variables || Schema == Access.Schemas.UserInfo)
            {
                // Applies only to these three schemas; every other schema gets the base class
                // policy.
                return new TalmeVio.Data.Cache.PolicyItem(-1, Cache.PolicyTypes.UserData);
            }
            return base.GetCachePolicy(Conn, Schema);
        }
        
        private WriteSecurityData GetModelWriteSecurity(Connection connection)
        {
            var SECURITY_SCHEMA_GUID = Properties.Lordanor.Catalog.SecuritySchemaGuid;
            var rowPolicy = GetCachePolicy(connection, SECURITY_SCHEMA_GUID);
            // The cache key is the connection plus the security schema id with a fixed empty name,
            // so all reports on one connection share a single entry.
            if (!_UserCache.TryGetValue(connection, SECURITY_SCHEMA_GUID, "", rowPolicy, out WriteSecurityData security))
            {
                var @params = new RequestConfiguration
                {
                    method = HttpMethod.Get,
                };
                try
                {
                    var cubeName = connection.Cube.FormattedValue;
                    security = JsonRequest<WriteSecurityData>(
                        connection,
                        $"Write/security/{cubeName}",
                        @params);
                }
                catch (Exception e)
                {
                    // A 404 from the server means no constraint file exists for the cube. Null is
                    // then passed to TryCacheValue like any other result, while every other error
                    // is rethrown and nothing is cached.
                    var httpEx = e.FindException<HttpRequestExceptionWithDetails>();
                    if (httpEx is not null && httpEx.StatusCode == HttpStatusCode.NotFound)
                    {
                        // This is OK, it just means no constraint file. Continue with null security object
                        security = null;
                    }
                    else
                        throw;
                }
                TryCacheValue(connection, rowPolicy, SECURITY_SCHEMA_GUID, "", security);
            }

            return security;
        }
    
        public override bool CheckCubeIsAvailable(Connection conn)
        {
            // Reports the cube as available without contacting the server.
            return true;
        }

        /// <summary>
        /// Script instructions go to their own overload, SQL instructions run as relational
        /// queries, and anything else falls through to the base implementation.
        /// </summary>
        public override object ExecuteNonQuery(Connection Conn, Access.CustomInstruction Instruction)
        {
            if (Instruction is AnalysisServices.ExecutableScriptInstruction esi)
                return ExecuteNonQuery(Conn, esi);
            else if (Instruction is Access.SqlInstructionBase sqli)
            {
                // "appdb" is the default target. A stored procedure parameter named "datasource",
                // matched case-insensitively, overrides it and is removed from the instruction
                // itself. For example, names [id, DataSource] with values [5, "sales"] give
                // datasource "sales" and leave names [id] with values [5]. A null value makes
                // datasource null.
                string datasource = "appdb";

                if (sqli is Access.StoredProcedureInstruction spi)
                {
                    var ind = spi.ParameterNames.FindIndex(name => string.Equals(name, "datasource", StringComparison.OrdinalIgnoreCase));
                    if (ind != -1)
                    {
                        datasource = spi.ParameterValues[ind]?.ToString();
                        spi.ParameterNames.RemoveAt(ind);
                        spi.ParameterValues.RemoveAt(ind);
                    }
                }
                // The command text is built after the datasource parameter is removed, so that
                // parameter does not appear in the generated command.
                var sqlstring = GetCommandText(Conn, sqli);
                ExecuteQueryRelational(Conn, datasource, sqlstring);
                // Returns 0 whatever the command affected.
                return 0;
            }

            return base.ExecuteNonQuery(Conn, Instruction);
        }

        /// <summary>
        /// Because this is an iterator, the request is sent only when enumeration starts, and it is
        /// sent again on each new enumeration.
        /// </summary>
        public IEnumerable<string> GetRelationalSchemas(Connection conn)
        {
            var parameters = new RequestConfiguration();
            dynamic schemas = JsonRequest<dynamic>(conn, "Metadata/database/schemas", parameters);

            foreach (var schema in schemas)
            {
                yield return schema.ToString();
            }
        }

        /// <summary>
        /// Copies the name, provider and type of each datasource the server returns into a
        /// dictionary with the keys Name, Provider and Type.
        /// </summary>
        public List<Dictionary<string, string>> GetRelationalDatasources(Connection conn)
        {
            var parameters = new RequestConfiguration();

            List<Dictionary<string, string>> datasources = new List<Dictionary<string, string>>();
            dynamic datasource = JsonRequest<dynamic>(conn, "Datasource", parameters);

            foreach (var source in datasource)
            {
                var ds = new Dictionary<string, string>();

                ds["Name"] = source.name;
                ds["Provider"] = source.provider;
                ds["Type"] = source.type;

                datasources.Add(ds);
            }
            return datasources;
        }

        /// <summary>
        /// Groups tables by the schema name in each entry's "value" field. For example, entries
        /// {name:"A",value:"dbo"} and {name:"B",value:"dbo"} give {"dbo": ["A","B"]}.
        /// </summary>
        public Dictionary<string, List<string>> GetRelationalTables(Connection conn)
        {
            var parameters = new RequestConfiguration();
            Dictionary<string, List<string>> tables = new Dictionary<string, List<string>>();
            dynamic topLevel = JsonRequest<dynamic>(conn, "Metadata/database/tables", parameters);

            foreach (var table in topLevel)
            {
                string schemaName = (string)table.value;
                if (!tables.TryGetValue(schemaName, out var schemaTableNames))
                    tables[schemaName] = schemaTableNames = new List<string>();
                schemaTableNames.Add((string)table.name);
            }
            return tables;
        }

        public override List<(string hierarchy, List<string> members)> GetFilterHierarchiesAndMembers(ReportDefinition.Report Rep)
        {
            #region filterhierarchiesandmembers
            // A list that is already filled is returned as it stands, and the caller receives the
            // report's own list instance.
            if (Rep.FilterHierarchiesAndMembers.Count > 0)
            {
                // Always generated in the report object, no need to do anything more here.
                return Rep.FilterHierarchiesAndMembers;
            }

            var dims = Rep.Axes[ReportDefinition.Axes.Filters].Dimensions.ToArray();
            // The fast path requires that the default member type is not custom, and that every
            // filter dimension has no set functions, exactly one member set with no set functions,
            // and selections that all pass SimpleFilterUniqueNames. Each such dimension then
            // becomes a pair of its unique name and the unique names of its selections.
            if (!HasCustomDefaultMemberType(Rep.DefaultMemberType?.Value))
            {
                //Overall structure sql friendly - try the simple approach for performance reasons - if there's something we can't support we'll use the normal methods again.
                if (dims.All(d => d.SetFunctions.Count == 0 && d.MemberSets.Count == 1 && d.MemberSets[0].SetFunctions.Count == 0 &&
                                     d.MemberSets[0].MemberSelections.All(ms => SimpleFilterUniqueNames(ms))))
                {
                    try
                    {
                        Rep.FilterHierarchiesAndMembers.AddRange(
                            dims.Select(d =>
                            {
                                return (d.UniqueName, d.MemberSets[0].MemberSelections.Select(m => m.UniqueName).ToList());
                            })
                        );
                        return Rep.FilterHierarchiesAndMembers;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error in GetFilterHierarchiesAndMembers trying SimpleFilterUniqueNames.");
                        //Fall back to the default method for the rest of function - can deal with everything - but doesn't perform as well as its generic and doesn't use much in the way of sql.
                    }
                }
            }
            #endregion
            // Handles custom default member types, filter structures that the fast path rejects,
            // and cases where the fast path threw an exception.
            return  base.GetFilterHierarchiesAndMembers(Rep);
        }
    }
}
