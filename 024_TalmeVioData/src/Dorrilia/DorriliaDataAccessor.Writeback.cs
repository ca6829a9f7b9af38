/*
 * Runs read queries and writebacks against the Dorrilia service for a connection. A query is
 * posted, its status is polled until it succeeds, fails or times out, and the paged result is then
 * streamed into a QueryResultReader. While this runs, the shared _queryStateManager holds the
 * cancel flag and the current query path, response and converter; these are cleared afterwards.
 * Writebacks first normalise picklist values and merge repeated cells, then go through the mutate
 * API or the public path, with member, key and measure lookups cached in a WritebackMetadataMemo
 * for the call. Refresh-API writes need a view index that is cached on the connection's properties
 * and fetched again once when a request fails.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Dorrilia.Refresh;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Logging;

namespace TalmeVio.Data.Dorrilia
{
    public partial class DorriliaDataAccessor : HttpJsonDataAccessorBase, IMdqDataAccessor<Member, string>, ICubeDefinitionChangeDataAccessor
    {
        /// <summary>
        /// Builds the request with the query generator and runs it through ExecuteQueryReader.
        /// "query" serves both as the submission path and as the path under which the query ID's
        /// status and result are read.
        /// </summary>
        private void ExecuteTupleQueryQueryReader(TupleQuery<string> tupQry, QueryReaderHandler Handler)
        {
            var createQueryGenerator = CreateQueryGenerator();
            QueryDataRequest query = createQueryGenerator.MakeQueryRequest(tupQry, true);

            const string queryPath = "query";
            ExecuteQueryReader(tupQry, queryPath, query, queryPath, query, Handler);
        }

        /// <summary>
        /// Posts queryBody, waits for the server to finish, then streams the paged result into a
        /// new QueryResultReader that calls Handler. queryPath is where the query is submitted;
        /// queryIdPath is the prefix for the status and result URLs. The finally block resets the
        /// state manager fields whether the run succeeds, is cancelled or throws, so a later call
        /// never sees a stale path, response or cancel flag.
        /// </summary>
        private void ExecuteQueryReader(Report rep, string queryPath, object queryBody, string queryIdPath, QueryDataRequest query, QueryReaderHandler Handler)
        {
            // Clearing the flag first keeps a cancel requested for an earlier operation from
            // aborting this one at its first status poll.
            _queryStateManager.CancelCurrentOperation = false;

            try
            {
                Connection conn = rep.Connection;

                var queryUrl = GetModuleUrl(conn) + "/" + queryPath;
                RequestConfiguration cfg = ToPrivateApi(MakeConfig(conn, HttpMethod.Post, queryBody, true));
                ConfigureCommandRequest(cfg, conn);

                // The path and the submission response stay on the state manager only for the
                // duration of this query; the finally block clears them.
                _queryStateManager.CurrentQueryPath = queryIdPath;

                QueryResponse queryReqResp = _queryStateManager.CurrentQueryResponse = this.JsonRequest<QueryResponse>(conn, queryUrl, cfg);
                            
                // The wait limit is the connection's command timeout multiplied by
                // ScriptWaitInterval. WaitForQueryCompletion falls back to QueryTimeoutInterval
                // only when this value is null.
                WaitForQueryCompletion(conn, queryReqResp, queryIdPath, conn.CommandTimeout * ScriptWaitInterval);

                cfg = ToPrivateApi(MakeConfig(conn, null, null, true));
                // The result is fetched from <module>/<queryIdPath>/<queryID>/result/paged, using
                // the ID returned by the submission response.
                var resultUrl = GetModuleUrl(conn) + "/" + queryIdPath + "/" + queryReqResp.queryID + "/result/paged";
                // QueryResultReader.ReadAll consumes the whole stream inside the callback; the
                // returned 0 is not used by this method.
                JsonRequestStream<int>(conn, resultUrl, reader =>
                {
                    QueryResultReader qrr = new QueryResultReader(this, rep, query, Handler);
                    qrr.ReadAll(reader);
                    return 0;
                }, cfg);
            }
            finally
            {
                _queryStateManager.CancelCurrentOperation = false;
                _queryStateManager.CurrentQueryPath = null;
                _queryStateManager.CurrentQueryResponse = null;
            }
        }
            
        /// <summary>
        /// Polls &lt;module&gt;/&lt;queryType&gt;/&lt;queryID&gt;/status until the code is Success,
        /// sleeping QueryWaitInterval between polls. timeout is in milliseconds counted from now,
        /// and null means QueryTimeoutInterval. Each pass checks cancellation before the deadline,
        /// so a cancel still wins after the deadline has passed. For example, a timeout of 30000
        /// with a QueryWaitInterval of 500 allows at most about 60 polls before the
        /// TimeoutException.
        /// </summary>
        private void WaitForQueryCompletion(Connection conn, QueryResponse queryReqResp, string queryType, int? timeout = null)
        {
            int timeoutInterval = timeout ?? QueryTimeoutInterval;

            DateTime waitUntilDT = DateTime.Now.AddMilliseconds(timeoutInterval);
            RequestConfiguration cfg = ToPrivateApi(MakeConfig(conn, null, null, true));

            var queryStatusUrl = GetModuleUrl(conn) + "/" + queryType + "/" + queryReqResp.queryID + "/status";

            QueryCode queryCode = QueryCode.QueryInProgress;
            while (queryCode != QueryCode.Success)
            {
                if (_queryStateManager.CancelCurrentOperation)
                {
                    throw new QueryCancelledException("Operation cancelled");
                }

                if (DateTime.Now > waitUntilDT)
                {
                    // Cancel is called before the TimeoutException is thrown, so the timed-out
                    // operation is not simply abandoned.
                    this.Cancel();
                    throw new TimeoutException("Query timeout");
                }

                var queryStatResp = this.JsonRequest<QueryStatusResponse>(conn, queryStatusUrl, cfg);

                queryCode = queryStatResp.code;
                switch (queryCode)
                {
                    case QueryCode.Success:
                        break;
                    case QueryCode.QueryInvalid:
                        // Error codes 102 and 103 let callers tell these failures apart;
                        // ExecuteReportQueryReader turns 103 into an ObjectInvalidException.
                        throw new DataException("Query not found", 102);
                    case QueryCode.MetadataStale:
                        throw new DataException("Stale data", 103);
                    // Any other code counts as still running, unless the status carries format
                    // messages or cell errors, which end the wait with an exception.
                    default:
                        if (queryStatResp.formats != null && queryStatResp.formats.Length > 0)
                        {
                            throw new DataException(queryStatResp.formats.Join("\n\n"));
                        }

                        if (queryStatResp.cellErrors?.items?.Length > 0)
                        {
                            // Each cell error becomes a Message/Value/Reason/Code block, and the
                            // blocks are separated by a blank line.
                            string response = queryStatResp.cellErrors.items.Select(x =>
                                $"Message: {x.message}\n" +
                                $"Value: {x.value}\n" +
                                $"Reason: {x.failureReason}\n" +
                                $"Code: {x.reason.ToJsonString(1)}"
                            ).Join(Environment.NewLine + Environment.NewLine);

                            // Only failures on mutation status become a retryable
                            // WritebackException, which carries the status response as state; the
                            // same errors on a read query become a plain DataException.
                            if (queryType == "mutation")
                            {
                                throw new WritebackException(response, WritebackException.Reasons.CanRetry, state: queryStatResp);
                            }
                            else
                            {
                                throw new DataException(response);
                            }
                        }
                           
                        Thread.Sleep(QueryWaitInterval);
                        break;
                }
            }
        }
            
        /// <summary>
        /// Falls back to DefaultMaxCellsetSize when there are no settings or the setting is null.
        /// </summary>
        internal int MaxCellsetSize => _settings?.MaxCellsetSize ?? DefaultMaxCellsetSize;

        /// <summary>
        /// Checks and completes the query in place before it is sent. Axis 0 holds the headers and
        /// allows one member per hierarchy. The other axes may not mix the values dimension with
        /// other hierarchies, and their cell count may not exceed MaxCellsetSize. Empty measure
        /// selections on any axis, and empty header selections, are then filled from the
        /// hierarchy's default member key.
        /// </summary>
        private void ValidateQuery(Connection conn, QueryDataRequest query)
        {
            if (query.axesByAxisPosition[0].members.Any(mems => mems.Length > 1))
            {
                throw new DataException("You can only select one member on Headers");
            }
            var restOfAxes = query.axesByAxisPosition.Skip(1);
            if (restOfAxes.Any(qa => qa.hasValuesDimension && qa.dimensions.Length > 0))
            {
                throw new DataException("Can not have Values on the same axis as other hierarchies.");
            }
            // cellCount is the product of member counts over all hierarchies on the axes after the
            // first. Example: rows with 10 and 5 members and columns with 12 give 10 × 5 × 12 =
            // 600 cells. Using long holds products beyond the int range, and a hierarchy with no
            // members makes the count 0.
            long cellCount = 1;
            foreach (var axis in restOfAxes)
            {
                foreach (var mem in axis.members)
                {
                    cellCount *= mem.Length;
                }
            }

            if (cellCount > MaxCellsetSize)
            {
                throw new DataException($"Query is too large, it requires {cellCount} cells, the maximum is {MaxCellsetSize} cells.");
            }

            // The measures hierarchy is found through the cube property; its ANA_ID is the form in
            // which it appears in each axis's dimensions array.
            Dictionary<string, string> measClsHier = GetHierProps(conn, GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"));
            var measHierName = measClsHier["ANA_ID"];

            foreach (var axis in query.axesByAxisPosition)
            {
                // When the measures hierarchy sits on this axis with no members, the default
                // measure's key is used instead. If there is no default member, the selection
                // stays empty.
                int measIndex = Array.IndexOf(axis.dimensions, measHierName);
                if (measIndex != -1 && axis.members[measIndex].Length == 0)
                {
                    var defMeas = measClsHier["DEFAULT_MEMBER"];
                    if (defMeas != null)
                    {
                        var keyValue = GetMemberProp(conn, defMeas, Properties.Member.MemberKey);
                        axis.members[measIndex] = new[] { keyValue };
                    }
                }
            }

            var hierarchies = GetHierarchies(conn);
            // Header hierarchies with no selection and no default member are flagged here and
            // removed after the loop, not during it, so that index i keeps matching both arrays.
            // First throws if a header ID is not among the cube's hierarchies.
            bool[] invalidFilters = new bool[query.axesByAxisPosition[0].dimensions.Length];
            for (var i = 0; i < query.axesByAxisPosition[0].dimensions.Length; i++)
            {
                if (query.axesByAxisPosition[0].members[i].Length == 0)
                {
                    var dimId = query.axesByAxisPosition[0].dimensions[i];
                    var dimHier = hierarchies.First(h => h["ANA_ID"] == dimId);
                    var defFilter = dimHier["DEFAULT_MEMBER"];
                    if (defFilter == null)
                    {
                        invalidFilters[i] = true;
                    }
                    else
                    {
                        var keyValue = GetMemberProp(conn, defFilter, Properties.Member.MemberKey);
                        query.axesByAxisPosition[0].members[i] = new[] { keyValue };
                    }
                }
            }
            if (invalidFilters.Any(x => x))
            {
                // Both arrays are filtered with the same flags, so dimensions[i] still pairs with
                // members[i].
                query.axesByAxisPosition[0].dimensions = query.axesByAxisPosition[0].dimensions.Where((d, idx) => !invalidFilters[idx]).ToArray();
                query.axesByAxisPosition[0].members = query.axesByAxisPosition[0].members.Where((d, idx) => !invalidFilters[idx]).ToArray();
            }
        }

        /// <summary>
        /// Runs a report by converting it with ReportToTupleQueryConvertor, which is stored as the
        /// state manager's current query until the run ends. Reports with a View go through
        /// ExecuteViewQueryReader; others let the converter run its own query. Stale-metadata
        /// errors (code 103) are rethrown as an ObjectInvalidException for this report, and other
        /// DataExceptions pass through unchanged.
        /// </summary>
        private void ExecuteReportQueryReader(Report Report, QueryReaderHandler Handler)
        {
            using (_logger.DebugTimer("ExecuteReportQueryReader on {conn}", Report.Connection).WithCallerName())
            {
                var createQueryGenerator = new ReportToTupleQueryConvertor(this, Report);
                try
                {
                    _queryStateManager.CurrentQuery = createQueryGenerator;

                    if (Report.View != null)
                    {
                        ExecuteViewQueryReader(createQueryGenerator, Handler);
                    }
                    else
                    {
                        createQueryGenerator.ExecuteQueryReader(Handler);
                    }
                }
                catch (DataException e)
                    when ((int) e.ErrorCode == 103) // stale data
                {
                    throw new ObjectInvalidException(e, Report);
                }
                finally
                {
                    _queryStateManager.CurrentQuery = null;
                }
            }
        }
            
        /// <summary>
        /// Prepares and sends a batch of cell writes. Picklist values are normalised on the
        /// original instructions first, so the consolidated list built from them carries the
        /// trimmed text. The mutate API is used unless UsePublicApi is set, in which case
        /// TryExecuteWritebackPublic handles the batch; the result of whichever path runs is
        /// returned.
        /// </summary>
        public override string ExecuteWriteback(Connection Conn, IEnumerable<ValueTuple> Instructions, WritebackOptions options)
        {
            // Merges writes to the same cell, comparing tuples element by element. The first write
            // supplies the initial value and the other fields; the last write supplies the new
            // value. Example: 10→20 then 20→35 on one cell become a single 10→35 write. The query
            // is deferred, so grouping happens when the chosen path enumerates it.
            IEnumerable<ValueTuple> ConsolidateInstructions()
            {
                return Instructions
                    .GroupBy(
                        instr => instr.Tuple,
                        new ArrayEqualityComparer<string[], string>()
                    )
                    .Select(instrGrp =>
                    {
                        var first = instrGrp.First();
                        var last = instrGrp.Last();
                        return new ValueTuple(first.InitialValue, last.NewValue, instrGrp.Key, first.AllocationMethod, first.WeightExpression, first.Axes, first.CellAddress, first.Formula, first.NumberFormat);
                    });
            }

            WritebackMetadataMemo metadataMemo = CreateWritebackMetadataMemo(Conn);

            UpdateWrites(Conn, metadataMemo, Instructions);

            var consolidatedInstructions = ConsolidateInstructions();

            if (!UsePublicApi)
            {
                return ExecuteWritebackUsingMutateApi(Conn, metadataMemo, consolidatedInstructions, options);
            }

            return TryExecuteWritebackPublic(Conn, metadataMemo, consolidatedInstructions, options);
        }

        /// <summary>
        /// Rewrites picklist values that match a picklist member only after their leading spaces
        /// are removed. For each instruction, the tuple member in the measures hierarchy selects
        /// the measure. Its picklist is loaded once per measure and cached in the memo, including a
        /// null result, so measures without picklists are not looked up again. Instructions with no
        /// measure in their tuple, or whose measure has no picklist, are left unchanged.
        /// </summary>
        private void UpdateWrites(Connection conn, WritebackMetadataMemo metadataMemo, IEnumerable<ValueTuple> instructions)
        {
            // Returns the de-indented text only when the raw text is not a member, starts with a
            // space, and the trimmed text is a member; null means keep the value as it is.
            // Example: if "  Open" is missing but "Open" is present, the result is "Open"; if
            // "Open" is already present, the result is null.
            string trimValue(object o, HierarchyMembers hierMems)
            {
                string strValue = o.ToString();
                if (!hierMems.TryGetValue(strValue, out var valueMb))
                {
                    if (strValue.Length > 0 && strValue[0] == ' ')
                    {
                        // Try de-indenting, Dorrilia has a tendancy to indent enties in picklists for no reason. Our metadata tries to undo this so the value must be trimmed
                        var trimmedString = strValue.TrimStart(' ');
                        if (hierMems.TryGetValue(trimmedString, out valueMb))
                        {
                            return trimmedString;
                        }
                    }
                }

                return null;
            }

            foreach (var instr in instructions)
            {
                var mem = GetTupleForWriteback(conn, metadataMemo, instr).FirstOrDefault(mem => GetMemberHierUniqueName(conn, metadataMemo, mem) == metadataMemo.MeasHierUniqueName);
                if (!StringExtensions.IsNullOrEmpty(mem))
                {
                    if (!metadataMemo.PicklistByMeasure.TryGetValue(mem, out var picklist))
                    {
                        picklist = GetPicklistMembersForMeasure(conn, mem);
                        metadataMemo.PicklistByMeasure[mem] = picklist;
                    }
                    if (picklist != null)
                    {
                        if(instr.NewValue != null)
                        {
                            var trimmedNewValue = trimValue(instr.NewValue, picklist);
                            if (trimmedNewValue != null)
                            {
                                instr.NewValue = trimmedNewValue;
                            }
                        }

                        if(instr.InitialValue != null)
                        {
                            var trimmedOldValue = trimValue(instr.InitialValue, picklist);
                            if (trimmedOldValue != null)
                            {
                                instr.InitialValue = trimmedOldValue;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The values hierarchy is the default hierarchy of the dimension named
        /// ValuesDimensionName, or null when the cube has no such dimension. The measures hierarchy
        /// comes from the cube property.
        /// </summary>
        private WritebackMetadataMemo CreateWritebackMetadataMemo(Connection Conn)
        {
            return new WritebackMetadataMemo
            {
                ValueHierUniqueName = GetDimensions(Conn).FirstOrDefault(d => d[DAXColumns.DimName] == ValuesDimensionName)?[DAXColumns.DefaultHierarchy],
                MeasHierUniqueName = GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME")
            };
        }

        /// <summary>
        /// Looks up a member's hierarchy unique name at most once per memo and caches it there.
        /// </summary>
        private string GetMemberHierUniqueName(Connection Conn, WritebackMetadataMemo metadataMemo, string mem)
        {
            if (!metadataMemo.HierUniqueNameByMember.TryGetValue(mem, out string hierName))
            {
                hierName = GetMemberProp(Conn, mem, Properties.Member.HierarchyUniqueName);
                metadataMemo.HierUniqueNameByMember[mem] = hierName;
            }

            return hierName;
        }

        /// <summary>
        /// Uses the same caching as GetMemberHierUniqueName, here for the member key that writes
        /// use as item IDs.
        /// </summary>
        private string GetMemberKey(Connection Conn, WritebackMetadataMemo metadataMemo, string mem)
        {
            if (!metadataMemo.KeyByMember.TryGetValue(mem, out string key))
            {
                key = GetMemberProp(Conn, mem, Properties.Member.MemberKey);
                metadataMemo.KeyByMember[mem] = key;
            }

            return key;
        }

        /// <summary>
        /// Caches the measure's data type, and for DATETIME measures also its period type. Other
        /// measures keep a null PeriodType, and their pair is cached all the same.
        /// </summary>
        private (string DataType, string PeriodType) GetMeasureType(Connection Conn, WritebackMetadataMemo metadataMemo, string meas)
        {
            if (!metadataMemo.MeasureTypeByMember.TryGetValue(meas, out var measType))
            {
                measType.DataType = GetMeasureProp(Conn, meas, Properties.Dorrilia.Measure.DataType);
                if (measType.DataType == "DATETIME")
                {
                    measType.PeriodType = GetMeasureProp(Conn, meas, Properties.Dorrilia.Measure.PeriodType);
                }

                metadataMemo.MeasureTypeByMember[meas] = measType;
            }

            return measType;
        }

        /// <summary>
        /// The writeback tuple is the cell tuple with any values-hierarchy member removed.
        /// </summary>
        private IEnumerable<string> GetTupleForWriteback(Connection Conn, WritebackMetadataMemo metadataMemo, ValueTuple valTup) => 
            GetRealTuple(Conn, metadataMemo, valTup.Tuple);

        /// <summary>
        /// Filters lazily: hierarchy names are resolved, through the memo cache, only when the
        /// result is enumerated.
        /// </summary>
        private IEnumerable<string> GetRealTuple(Connection Conn, WritebackMetadataMemo metadataMemo, IEnumerable<string> tuple)
        {
            if (metadataMemo.ValueHierUniqueName == null)
            {
                // Value dimension not set up in this version of Dorrilia, so no filtering needed (Values, Actuals and Forecast)
                return tuple;
            }
            else
            {
                return tuple.Where(mem => GetMemberHierUniqueName(Conn, metadataMemo, mem) != metadataMemo.ValueHierUniqueName);
            }
        }

        /// <summary>
        /// Does the same filtering without a memo. The dimensions are read on each call, and each
        /// member's hierarchy is looked up again on every enumeration.
        /// </summary>
        private IEnumerable<string> GetRealTuple(Connection Conn, IEnumerable<string> tuple)
        {
            var valueHierUn = GetDimensions(Conn).FirstOrDefault(d => d[DAXColumns.DimName] == ValuesDimensionName)?[DAXColumns.DefaultHierarchy];

            if (valueHierUn == null)
            {
                // Value dimension not set up in this version of Dorrilia, so no filtering needed (Values, Actuals and Forecast)
                return tuple;
            }
            else
            {
                return tuple.Where(mem => GetMemberProp(Conn, mem, Properties.Member.HierarchyUniqueName) != valueHierUn);
            }
        }

        /// <summary>
        /// Sends the writes to &lt;module&gt;/data as items made of a line item, the other
        /// dimensions and the new value. Each tuple member becomes a WriteDimension holding its
        /// hierarchy name and member key; the one in the measures hierarchy is taken out and used
        /// as lineItemId. An instruction without a measure member aborts the whole batch before
        /// anything is posted.
        /// </summary>
        private string ExecuteWritebackUsingDataApi(Connection Conn, WritebackMetadataMemo metadataMemo, IEnumerable<ValueTuple> Instructions, WritebackOptions options)
        {
            // Both lookups are keyed by hierarchy unique name; ToDictionary throws if two
            // hierarchies share one.
            var hierNameLookup = GetHierarchies(Conn).ToDictionary(h => h[DAXColumns.Hierarchy_HierarchyUniqueName], h => h[DAXColumns.Hierarchy_HierarchyName]);
            var hierIdLookup = GetHierarchies(Conn).ToDictionary(h => h[DAXColumns.Hierarchy_HierarchyUniqueName], h => h["ANA_ID"]);

            var measHierName = hierNameLookup[metadataMemo.MeasHierUniqueName];

            var valueHierName = hierIdLookup[metadataMemo.MeasHierUniqueName];

            var writeItems = Instructions.Select(instr =>
            {
                List<WriteDimension> dims = GetTupleForWriteback(Conn, metadataMemo, instr).Select(mem => new WriteDimension
                {
                    dimensionName = hierNameLookup[GetMemberHierUniqueName(Conn, metadataMemo, mem)],
                    itemId = GetMemberKey(Conn, metadataMemo, mem)
                }).ToList();

                var measIndex = dims.FindIndex(wd => wd.dimensionName == measHierName);
                if (measIndex == -1)
                    throw new WritebackException("No Line Item specified", WritebackException.Reasons.CanRetry, Instructions);

                var measWD = dims[measIndex];
                dims.RemoveAt(measIndex);

                return new WritebackItem
                {
                    lineItemId = measWD.itemId,
                    dimensions = dims.ToArray(),
                    value = instr.NewValue
                };
            });

            string url = GetModuleUrl(Conn) + "/data";
            var cfg = MakeConfig(Conn, HttpMethod.Post, writeItems.ToArray(), true);
            var response = this.JsonRequest<WritebackResponse>(Conn, url, cfg);
            // Each failure's requestIndex points into the posted array, which has the same order
            // as Instructions, so it selects the instruction whose value is reported. When nothing
            // failed, an empty string is returned.
            if (response.failures?.Length > 0)
            {
                var instrs = Instructions.ToArray();
                throw new WritebackException(response.failures.Select(fail => "Failed to write " + instrs[fail.requestIndex].NewValue + ", " + fail.failureMessageDetails + " (" + fail.failureType + ")").Join("\n"), 
                    WritebackException.Reasons.CanRetry ,Instructions);
            }
            return "";
        }

        /// <summary>
        /// Groups instructions by the hierarchy of one tuple member: the first member when the
        /// instruction has three axes, otherwise the second. Each group is sent through
        /// ExecuteWritebackUsingMutateApiGrouped with RetryValueMismatchWriteback. Groups run one
        /// after another, so an exception in one stops the later groups. Returns an empty string.
        /// </summary>
        private string ExecuteWritebackUsingMutateApi(Connection Conn, WritebackMetadataMemo metadataMemo, IEnumerable<ValueTuple> Instructions, WritebackOptions options)
        {
            foreach (var groups in Instructions.GroupBy(instr => GetMemberHierUniqueName(Conn, metadataMemo, instr.Axes.Length == 3 ? instr.Tuple[0] : instr.Tuple[1])).Select(groups => groups))
            {
                ExecuteWritebackUsingMutateApiGrouped(Conn, metadataMemo, groups, options, RetryValueMismatchWriteback);
            }

            return "";
        }

        /// <summary>
        /// Returns the connection's view index, cached as the ANA_CUBE_VIEW_INDEX property. When
        /// the property is missing, a VIEW_REQUEST_SET request with an empty model-definition view
        /// (empty row and column axes, no page requests) is sent to the refresh URL. The first
        /// result's viewIndex is then stored in invariant format. If the response has no view
        /// results, nothing is stored and null is returned, so the next call asks the server again.
        /// </summary>
        private string GetViewIndex(Connection Conn)
        {
            if (!Conn.Properties.ContainsKey("ANA_CUBE_VIEW_INDEX"))
            {
                RefreshRequest myRequest = CreateRefreshRequest(Conn);

                string modelId = Conn.Database.Value;
                long moduleId = long.Parse(Conn.Cube.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);

                myRequest.requestType = "VIEW_REQUEST_SET";

                myRequest.viewRequests = new List<ViewRequest>
                {
                    new ViewRequest
                    {
                        workspaceId = myRequest.workspaceId,
                        modelId = myRequest.modelId,
                        columnLabelPageRequests = new List<LabelPageRequest> { },
                        rowLabelPageRequests = new List<LabelPageRequest> { },
                        dataPageRequests = new List<DataPageRequest> { },
                        viewDefinition = new Refresh.ViewDefinition
                        {
                            type = "MODEL_DEFINITION",
                            columns = $"_SYSTEM_AXIS_IDENTIFIER.EMPTY_0_0",
                            rows = $"_SYSTEM_AXIS_IDENTIFIER.EMPTY_0_0",
                        }
                    }
                };

                RequestConfiguration cfg = MakeConfig(Conn, HttpMethod.Post, myRequest, true);

                var refreshUrl = GetRefreshUrl(Conn);
                var response = JsonRefreshRequest(Conn, refreshUrl, cfg);

                if (response.result.viewRequestResults.Length > 0)
                {
                    var newViewIndex = response.result.viewRequestResults[0].viewIndex;
                    Conn.Properties["ANA_CUBE_VIEW_INDEX"] = newViewIndex.ToString(CultureInfo.InvariantCulture);
                }
            }

            if (!Conn.Properties.TryGetValue("ANA_CUBE_VIEW_INDEX", out string viewIndex))
            {
                return null;
            }

            return viewIndex;
        }

        /// <summary>
        /// Drops the cached index so that GetViewIndex asks the server for a new one.
        /// </summary>
        private string RefreshViewIndex(Connection conn)
        {
            conn.Properties.Remove("ANA_CUBE_VIEW_INDEX");
            return GetViewIndex(conn);
        }

        /// <summary>
        /// Sends the mutation's cell changes as one EDIT submission through the refresh API.
        /// Instructions and mutation.changes are paired in order by Zip, which stops at the shorter
        /// list. In each change, the first element lists the member IDs and the second holds the
        /// current and new values. If the request throws HttpRequestException, the view index is
        /// fetched again and the request is resent once with it; a second failure propagates.
        /// Returns an empty string.
        /// </summary>
        private string ExecuteWritebackUsingRefreshApi(Connection Conn, IEnumerable<ValueTuple> Instructions, WritebackOptions options, Mutation mutation)
        {
            string viewIndex = GetViewIndex(Conn);

            RefreshRequest myRequest = CreateRefreshRequest(Conn);

            string modelId = Conn.Database.Value;
            // The cube value must parse as an integer in invariant culture, or long.Parse throws
            // FormatException. The parsed value leads every cell's entity ID list.
            long moduleId = long.Parse(Conn.Cube.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);

            myRequest.requestType = "VIEW_REQUEST_SET";

            myRequest.submissions = new List<Submission>
            {
                new Submission
                {
                    operation = "EDIT",
                    workspaceId = myRequest.workspaceId,
                    cellChanges=Instructions.Zip(mutation.changes, (instr,mut)=>(instr,mut)).Select(instrAndMut =>
                    {
                        var mut = instrAndMut.mut[0];
                        var current = instrAndMut.mut[1][0];
                        var newv = instrAndMut.mut[1][1];
                        // Only a boxed double is sent as a number; any other value goes as text
                        // through ToString, and null becomes null text. A new value that is not a
                        // double is also flagged asText.
                        var newLong = current is double currentNumber ? new CellChange{ currentValue = currentNumber} : new CellChange { currentText = current?.ToString()};
                        var newValNotNull = newv is double newNumber ? new CellChange { newValue = newNumber } : new CellChange { asText=true, newText = newv?.ToString() };
                        // Example: module 101 with member IDs "5" and "7" gives entityLongIds
                        // [101, 5, 7]. A null view index is sent as 0.
                        return new CellChange
                        {
                            noCurrentValue = false,
                            modelId = modelId,
                            viewIndex = viewIndex == null ? 0 : long.Parse(viewIndex, CultureInfo.InvariantCulture),

                            entityLongIds = Enumerable.Concat(new[] { moduleId }, mut.Select(mem => Convert.ToInt64(mem, CultureInfo.InvariantCulture))).ToArray(),

                            currentValue = newLong.currentValue,
                            currentText = newLong.currentText,

                            asText = newValNotNull.asText,
                            newText = newValNotNull.newText,
                            newValue = newValNotNull.newValue
                        };
                    }).ToArray()
                }
            };

            RequestConfiguration cfg = MakeConfig(Conn, HttpMethod.Post, myRequest,true);

            var url = GetRefreshUrl(Conn);
            try
            {
                JsonRefreshRequest(Conn, url, cfg);
            }
            catch (HttpRequestException e)
            {
                _logger.Verbose(e, "Error during Refresh API writeback, refreshing view index and retrying.");

                viewIndex = RefreshViewIndex(Conn);

                if (viewIndex == null)
                {
                    // RefreshViewIndex assumes connection has been updated, if not, re-throw exception
                    throw;
                }

                // cellChanges was materialised with ToArray, so updating each change's viewIndex
                // here alters the request that is resent.
                foreach (var item in myRequest.submissions)
                {
                    foreach (var cellChange in item.cellChanges)
                    {
                        cellChange.viewIndex = long.Parse(viewIndex, CultureInfo.InvariantCulture);
                    }
                }
                cfg = MakeConfig(Conn, HttpMethod.Post, myRequest, true);
                JsonRefreshRequest(Conn, url, cfg);
            }


            return "";
        }


        /// <summary>
        /// Finds the position where MemberExpressions equals the measures hierarchy unique name and
        /// treats the HierarchyExpressions entry at that position as the measure. Returns null when
        /// there is no such position or the measure has no picklist; otherwise returns the picklist
        /// members as objects.
        /// </summary>
        public override List<object> GetPicklistValues(Connection conn, string serverResourceID, int cellOrdinal, (Axes[] Axes, string[] MemberExpressions, string[] HierarchyExpressions) cellMembers)
        {
            var measHierUnName = GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

            var measIndex = Array.IndexOf(cellMembers.MemberExpressions, measHierUnName);
            if (measIndex == -1)
            {
                return null;
            }
            else
            {
                var memberName = cellMembers.HierarchyExpressions[measIndex];
                var mems = GetPicklistMembersForMeasure(conn, memberName);
                if (mems == null)
                {
                    return null;
                }
                return mems.members.Cast<object>().ToList();
            }
        }
    }
}
