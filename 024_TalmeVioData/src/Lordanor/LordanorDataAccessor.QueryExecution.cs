/*
 * Runs report queries and decides which report selections the Lordanor API can take. Execution
 * goes through ExecuteCommandWithRetry and then along one of two routes: a tuple-query convertor,
 * or a model query sent as XML whose streamed JSON reply feeds a ModelQueryReader, which can be
 * given per-cube write security held in the user cache. The SupportedByLordanorApi overloads call
 * one another down through custom items, tuples and set functions, and their answers feed the
 * filter fast path. SQL instructions are sent to a named relational datasource, and metadata
 * endpoints list schemas, datasources and tables.
 */
using ActiveQueryBuilder.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Cache;
using TalmeVio.Data.Lordanor.Queries;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Logging;
using static System.FormattableString;

namespace TalmeVio.Data.Lordanor
{
    public partial class LordanorDataAccessor : HttpJsonDataAccessorBase, IRelationalAccessor
    {
        /// <summary>
        /// A level item is accepted only with SelectionType None or Member, so a level with any
        /// other selection type is rejected here. LowestDescendants is rejected for every item; any
        /// other selection depends on its item.
        /// </summary>
        private bool SupportedByLordanorApi(MemberSelection selection)
        {
            if (selection.Item is ReportDefinition.Level && (selection.SelectionType != MemberSelectionType.None && selection.SelectionType != MemberSelectionType.Member))
            {
                return false;
            }

            if (selection.SelectionType == MemberSelectionType.LowestDescendants)
            {
                return false;
            }

            return SupportedByLordanorApi(selection.Item);
        }

        /// <summary>
        /// CalculatedMember is rejected. Custom items are checked through their selections or their
        /// members, depending on UseSelections. Tuple sets are checked through every tuple's
        /// selections, and tuple arrays through each string value. Any other item, and any empty
        /// collection, counts as supported.
        /// </summary>
        private bool SupportedByLordanorApi(SelectionItem item)
        {
            if (item is CalculatedMember)
            {
                return false;
            }

            if (item is CustomSelectionItem selItem)
            {
                if (selItem.UseSelections)
                {
                    if (selItem.GetSelections().Any(x => SupportedByLordanorApi(x) == false))
                    {
                        return false;
                    }
                }
                else
                {
                    if (selItem.GetMembers().Any(s => SupportedByLordanorApi(s) == false))
                    {
                        return false;
                    }
                }
            }
            else if (item is TupleSet tupleSet)
            {
                if (tupleSet.SelectMany(x => x.Selections).Any(x => SupportedByLordanorApi(x) == false))
                {
                    return false;
                }
            }
            else if (item is TupleArray tupleArr)
            {
                // A missing Tuples or Value leaves the array treated as supported.
                var tupleValues = tupleArr.Tuples?.Value;
                if (tupleValues != null && tupleValues.Cast<string>().Any(x => SupportedByLordanorApi(x) == false))
                {
                    return false;
                }
            }

            return true;
        }

        private bool SupportedByLordanorApi(string member)
        {
            // Any member string that IsMdxColonMember recognises is unsupported; its out values
            // are discarded.
            return !IsMdxColonMember(member, out _, out _);
        }

        private bool SupportedByLordanorApi(SetFunctionCollection funcs)
        {
            // The always-true predicate collects every nested function, and each one must pass; an
            // empty collection passes because All returns true.
            return funcs.FindAllRecursive(_ => true).All(SupportedByLordanorApi);
        }

        private bool SupportedByLordanorApi(SetFunction func)
        {
            // Only a Search with non-null text on a non-system property is supported; every other
            // function type returns false.
            if (func is Search search && search.Text != null && !MemberProperty.IsSystemProperty(search.Property))
            {
                return true;
            }

            return false;
        }

        public override void ExecuteQueryReader(Report Report, QueryReaderHandler Handler)
        {
            // The whole report execution, query generation included, is handed to the retry
            // wrapper, and it reads Report.Connection rather than the lambda argument.
            ExecuteCommandWithRetry(Report.Connection, c =>
            {
                ExecuteReportQueryReader(Report, Handler);
            });
        }

        private void ExecuteReportQueryReader(Report Report, QueryReaderHandler Handler)
        {

            var queryGenerator = CreateQueryGenerator(Report);

            // The multidimensional route executes through the tuple convertor and returns before
            // any model query is built.
            if (UseMultidimensionalQueryGenerator(Report))
            {
                using (var _ = _logger.DebugTimer("ExecuteReportQueryReader").WithName("LordanorDataAccessor.ExecuteReportQueryReader.TupleQuery"))
                {
                    var tq = new ReportToTupleQueryConvertor(this, Report);
                    try
                    {
                        // _currentQuery exposes the running tuple query; the finally clears it
                        // even when execution throws, so it never keeps pointing at a finished
                        // query.
                        _currentQuery = tq;
                        tq.ExecuteQueryReader(Handler);
                    }
                    finally
                    {
                        _currentQuery = null;
                    }
                }

                return;
            }

            // The model query is serialised to XML, which becomes the PUT body sent to
            // Query/model.
            var mq = queryGenerator.CreateModelQuery(true);
            var xml = ToXml(mq);

            LordanorDataAccessor.WriteSecurityData security = null;
            // Write security is fetched only when the report asks for the UPDATEABLE cell property
            // and the connection does not support it itself; otherwise the reader gets null.
            if (Report.CellProperties.Contains("UPDATEABLE") &&
                !GetConnectionSupportsProp(Report.Connection, "UPDATEABLE"))
            {
                security = GetModelWriteSecurity(Report.Connection);
            }

            var config = new RequestConfiguration { method = HttpMethod.Put, data = xml };
            ConfigureCommandRequest(config, Report.Connection);

            _logger.Verbose("Running Json request to {path} on {conn} with model query {xml}", "Query/model", Report.Connection, xml);
            
            using (_logger.DebugTimer("Running Json request to {path} on {conn}", "Query/model", Report.Connection).WithName("LordanorDataAccessor.ExecuteReportQueryReader.ModelQuery"))
            {
                // The reader consumes the JSON token stream and passes results to Handler; the
                // callback's 0 is not captured here.
                JsonRequestStream(Report.Connection, "Query/model", (jtr) =>
                {
                    var reader = new ModelQueryReader(this, Report, jtr, Handler, mq, security);
                    reader.Read();

                    return 0;
                }, config);
            }
        }

        protected override PolicyItem GetCachePolicy(Connection Conn, Guid Schema)
        {
            // Security, variables and user-info schemas get a PolicyItem of -1 with CellsOnly;
            // every other schema uses the base policy.
            if (Schema == Properties.Lordanor.Catalog.SecuritySchemaGuid || Schema == Schemas.Variables || Schema == Schemas.UserInfo)
            {
                return new PolicyItem(-1, PolicyTypes.CellsOnly);
            }

            return base.GetCachePolicy(Conn, Schema);
        }

        private WriteSecurityData GetModelWriteSecurity(Connection connection)
        {
            var schema = Properties.Lordanor.Catalog.SecuritySchemaGuid;

            var policy = GetCachePolicy(connection, schema);
            // The cache lookup uses the connection, the security schema and an empty key, so there
            // is one entry per connection.
            if (!_UserCache.TryGetValue(connection, schema, key: "", policy, out WriteSecurityData security))
            {
                var config = new RequestConfiguration
                {
                    method = HttpMethod.Get
                };

                try
                {
                    var cube = connection.Cube.FormattedValue;
                    // The cube's formatted value is placed in the request path.
                    security = JsonRequest<WriteSecurityData>(connection, $"Write/security/{cube}", config);
                }
                catch (Exception ex)
                {
                    // The exception chain is searched for the detailed HTTP exception. Only a 404
                    // is absorbed; any other failure is rethrown before anything is cached.
                    var dnf = ex.FindException<HttpRequestExceptionWithDetails>();
                    if (dnf != null && dnf.StatusCode == HttpStatusCode.NotFound)
                    {
                        // not found is valid and means everyone has access
                        security = null;
                    }
                    else
                    {
                        throw;
                    }
                }

                // The result is passed to the cache even when the 404 case has set it to null.
                TryCacheValue(connection, policy, schema, "", security);
            }

            return security;
        }

        public override bool CheckCubeIsAvailable(Connection conn)
        {
            // Availability is reported without sending any request.
            return true;
        }

        public override object ExecuteNonQuery(Connection Conn, CustomInstruction Instruction)
        {
            if (Instruction is ExecutableScriptInstruction esi)
            {
                return ExecuteNonQuery(Conn, esi);
            }

            if (Instruction is SqlInstructionBase sqlInstruction)
            {
                // "appdb" is used unless a stored procedure carries a datasource parameter.
                var datasourceName = "appdb";
                Action restoreDatasource = null;
                if (sqlInstruction is StoredProcedureInstruction sp)
                {
                    // The name match ignores case, and only the first match is used.
                    var index = sp.ParameterNames.FindIndex(name =>
                        string.Equals(name, "datasource", StringComparison.OrdinalIgnoreCase));

                    if (index != -1)
                    {
                        // A null parameter value makes the datasource name null.
                        datasourceName = sp.ParameterValues[index]?.ToString();

                        // The datasource entry is removed from both parallel lists at the same
                        // index, so the name never reaches the generated command text. The entry is
                        // put back once the command text is built.
                        var removedName = sp.ParameterNames[index];
                        var removedValue = sp.ParameterValues[index];
                        // The restore inserts at the same index, keeping the parallel lists
                        // aligned. For example, names [a, datasource, b] lose index 1, the command
                        // is built from [a, b], and then datasource goes back to index 1.
                        restoreDatasource = () =>
                        {
                            sp.ParameterNames.Insert(index, removedName);
                            sp.ParameterValues.Insert(index, removedValue);
                        };
                        sp.ParameterNames.RemoveAt(index);
                        sp.ParameterValues.RemoveAt(index);
                    }
                }

                string rawSql;
                try
                {
                    rawSql = GetCommandText(Conn, sqlInstruction);
                }
                finally
                {
                    // The restore runs in a finally, so the instruction's lists are put back even
                    // when GetCommandText throws.
                    restoreDatasource?.Invoke();
                }
                // The command runs on the chosen datasource, and 0 is returned whatever it
                // affects.
                ExecuteQueryRelational(Conn, datasourceName, rawSql);
                return 0;
            }

            // Instructions that are neither scripts nor SQL fall through to the base
            // implementation.
            return base.ExecuteNonQuery(Conn, Instruction);
        }

        /// <summary>
        /// As an iterator, the method sends no request until enumeration starts, and it sends the
        /// request again on each enumeration.
        /// </summary>
        public IEnumerable<string> GetRelationalSchemas(Connection conn)
        {
            var config = new RequestConfiguration();

            var response = JsonRequest<dynamic>(conn, "Metadata/database/schemas", config);

            foreach (var item in response)
            {
                yield return item.ToString();
            }
        }

        public List<Dictionary<string, string>> GetRelationalDatasources(Connection conn)
        {
            var config = new RequestConfiguration();

            var resultList = new List<Dictionary<string, string>>();

            var response = JsonRequest<dynamic>(conn, "Datasource", config);

            // Each datasource becomes a dictionary of its name, provider and type fields.
            foreach (var item in response)
            {
                var datasource = new Dictionary<string, string>();

                datasource["Name"] = item.name;
                datasource["Provider"] = item.provider;
                datasource["Type"] = item.type;
                
                resultList.Add(datasource);
            }

            return resultList;
        }

        public Dictionary<string, List<string>> GetRelationalTables(Connection conn)
        {
            var config = new RequestConfiguration();

            var dictionaryResult = new Dictionary<string, List<string>>();

            var response = JsonRequest<dynamic>(conn, "Metadata/database/tables", config);

            // Each entry's value names a schema and its name names a table, so tables are grouped
            // per schema. For example, orders→sales and items→sales give sales: [orders, items].
            foreach (var keyValuePair in response)
            {
                var schema = (string)keyValuePair.value;

                if (!dictionaryResult.TryGetValue(schema, out var tableList))
                {
                    dictionaryResult[schema] = tableList = new List<string>();
                }

                tableList.Add(keyValuePair.name);
            }

            return dictionaryResult;
        }

        public override List<(string hierarchy, List<string> members)> GetFilterHierarchiesAndMembers(Report Rep)
        {
            // Results stored on the report by an earlier call are returned directly.
            if (Rep.FilterHierarchiesAndMembers.Count > 0)
            {
                return Rep.FilterHierarchiesAndMembers;
            }

            var instructions = Rep.Axes[Axes.Filters].Dimensions.ToArray();

            // The fast path is skipped when the report's default member type is custom.
            if (!HasCustomDefaultMemberType(Rep.DefaultMemberType?.Value))
            {
                // Every filter dimension must have no set functions and exactly one member set
                // without set functions, and every selection must be supported.
                if (instructions.All(d => d.SetFunctions.Count == 0
                                          && d.MemberSets.Count == 1
                                          && d.MemberSets[0].SetFunctions.Count == 0
                                          && d.MemberSets[0].MemberSelections.All(ms =>
                                              (SupportedByLordanorApi(ms))
                                              && ms.SelectionType != MemberSelectionType.LowestDescendants)))
                {
                    try
                    {
                        // Each filter hierarchy's unique name is paired with its selected items'
                        // unique names. ToList finishes before AddRange, so a failure adds
                        // nothing. With no filter dimensions, an empty list is added and the count
                        // stays 0, so the next call computes it again.
                        Rep.FilterHierarchiesAndMembers.AddRange(instructions.Select(d =>
                                (d.UniqueName,
                                    d.MemberSets.SelectMany(_ => _.MemberSelections
                                            .Select(x => x.Item.UniqueName))
                                        .ToList())).ToList()
                        );

                        return Rep.FilterHierarchiesAndMembers;
                    }
                    catch (Exception ex)
                    {
                        // After a logged failure, control falls through to the base
                        // implementation.
                        _logger.Error(ex, "Error in GetFilterHierarchiesAndMembers trying SimpleFilterUniqueNames.");
                    }
                }
            }

            return base.GetFilterHierarchiesAndMembers(Rep);
        }
    }
}
