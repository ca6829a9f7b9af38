/*
 * Runs server-side scripts and cell-level queries against a remote model service over HTTP,
 * through methods of a partial data accessor class. ExecuteNonQuery looks up the script's metadata
 * and runs type-specific preparation (validation, and for imports a file upload). It then starts a
 * task and polls that task until it completes, and GatherResults and DownloadExport turn the
 * finished task into status, message and file results. The GetCellHistory overloads turn a time
 * window into request parameters and send an audit-log system action, then load the tab-separated
 * reply into a DataTable whose known columns are retyped. GetFormulaDrilldown sends a drill-down
 * system action and builds one report per returned grid, each run against a copied connection.
 */
using GraphQL.Primitives;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;
using static TalmeVio.Data.Dorrilia.Refresh.FormulaDrilldownDashboardElement;
using Axes = TalmeVio.Data.ReportDefinition.Axes;
using Report = TalmeVio.Data.ReportDefinition.Report;

namespace TalmeVio.Data.Dorrilia
{
	public partial class DorriliaDataAccessor
	{
		/// <summary>
		/// Finds the script row by database and script name, and the script type picks the task URL
		/// plus any preparation. It posts an empty body to that URL to start a task, then polls the
		/// task's status URL until it is complete, cancelled or past the deadline. On success it
		/// returns the list built by GatherResults.
		/// </summary>
		object ExecuteNonQuery(Connection Conn, ExecutableScriptInstruction Instruction)
		{
			// Both names must match exactly. If several rows match, the first one is used.
			var exec = GetExecutableScripts(Conn).FirstOrDefault(x => x[ "CATALOG_NAME" ] == Instruction.Database && x[ "SCRIPT_NAME" ] == Instruction.ScriptName);
			if (exec == null)
			{
				throw new InvalidOperationException("Could not find action " + Instruction.ScriptName);
			}

			// Fetched once and reused as the "BaseUrl" custom property on every request below,
			// including the export downloads done in GatherResults.
			var fqdnBaseUrl = GetFqdnBaseUrl(Conn);

			string actionUrl;
			// The type column must hold an integer or int.Parse throws. The subtype is used only
			// in the unsupported-type message.
			int type = int.Parse(exec["ANA_SCRIPT_TYPE"]);
			switch (type)
			{
				case 116: // 0x74
				{
					// Type 116 needs no preparation, so the task URL comes straight from the
					// definition id.
					var exportDef = (ExportDefinition) JsonConvert.DeserializeObject<ExportDefinition>(exec[ "ANA_SCRIPT_JSON" ]);

					actionUrl = GetModelUrl(Conn) + "/exports/" + exportDef.id + "/tasks";
					break;
				}
				case 112: // 0x70
				{
					// Type 112 validates the import first. If validation names an input file, the
					// bytes for it are uploaded before the task is started.
					var importDef = (ImportDefinition) JsonConvert.DeserializeObject<ImportDefinition>(exec[ "ANA_SCRIPT_JSON" ]);

					var requestUrl = GetModelUrl(Conn) + "/imports/" + importDef.id + "/validate";

					var headers = ToCollaborationActionsService(RequestConfiguration.Default);
					headers.customProperties[ "BaseUrl" ] = fqdnBaseUrl;

					var validationResult = JsonRequest<ValidateResponse>(Conn, requestUrl, headers);

					var inputFileName = validationResult.file?.name;
					// When validation reports no file, nothing is uploaded and the import task is
					// started directly.
					if (inputFileName != null)
					{
						// The instruction variable is looked up by the file name the server
						// returned, and its BoxedValue must be a byte array.
						var sourceFile = Instruction.Variables[ inputFileName ];
						if (sourceFile == null)
						{
							throw new Exception(inputFileName + " value not found.");
						}

						var fileContent = sourceFile.BoxedValue is byte[] b ? b : throw new Exception(inputFileName + " content not found.");

						// Allocate the file
						var fileId = validationResult.file.id;
						// The upload takes two requests in order: a POST to the file URL that
						// declares one chunk, then a PUT of the whole content to chunk 0, the
						// single chunk declared.
						var fileRequestUrl = GetModelUrl(Conn) + "/files/" + fileId;
						var fileAlloc = ToCollaborationActionsService(RequestConfiguration.Default);
						fileAlloc.customProperties[ "BaseUrl" ] = fqdnBaseUrl;
						fileAlloc.method = HttpMethod.Post;
						fileAlloc.data = new { chunkCount = 1 }; // We must upload as only 1 chunk

						// The response is discarded. Only success or an exception matters here.
						JsonRequest<FileDefinition>(Conn, fileRequestUrl, fileAlloc);

						var chunkUrl = $"{fileRequestUrl}/chunks/0";

						var chunkHeaders = ToCollaborationActionsService(RequestConfiguration.Default);
						chunkHeaders.customProperties[ "BaseUrl" ] = fqdnBaseUrl;
						chunkHeaders.method = HttpMethod.Put;
						chunkHeaders.data = fileContent;

						JsonRequest<FileDefinition>(Conn, chunkUrl, chunkHeaders);
					}

					actionUrl = GetModelUrl(Conn) + "/imports/" + importDef.id + "/tasks";
					break;
				}
				case 118: // 0x76
				{
					var processDef = JsonConvert.DeserializeObject<ProcessDefinition>(exec[ "ANA_SCRIPT_JSON" ]);

					var validateUrl = GetModelUrl(Conn) + "/processes/" + processDef.id + "/validate";

					var validateHeaders = ToCollaborationActionsService(RequestConfiguration.Default);
					validateHeaders.customProperties[ "BaseUrl" ] = fqdnBaseUrl;

					// A non-empty error string from process validation stops the call with a
					// DataException before any task is started.
					var validateResult = JsonRequest<ValidateResponse>(Conn, validateUrl, validateHeaders);
					if (!string.IsNullOrEmpty(validateResult.error))
					{
						throw new DataException(validateResult.error);
					}

					actionUrl = GetModelUrl(Conn) + "/processes/" + processDef.id + "/tasks";
					break;
				}
				// Any other type throws, and the message carries the caption, name, type and
				// subtype.
				default:
					throw new NotImplementedException("Action " + exec["SCRIPT_CAPTION"] + " (" + exec["SCRIPT_NAME"] + ") is not supported " + exec["ANA_SCRIPT_TYPE"] + "-" + exec["ANA_SCRIPT_SUBTYPE"]);
			}

			var requestConfiguration = ToCollaborationActionsService(RequestConfiguration.Default);
			requestConfiguration.customProperties[ "BaseUrl" ] = fqdnBaseUrl;
			requestConfiguration.method = HttpMethod.Post;
			requestConfiguration.data = new { };
			var response = JsonRequest<TaskResponse>(Conn, actionUrl, requestConfiguration);
			// The task id is appended to the task URL, so ".../processes/42/tasks" with task id
			// "abc" becomes ".../processes/42/tasks/abc".
			var statusUrl = actionUrl + "/" + response.taskId;

			var statusHeaders = ToCollaborationActionsService(RequestConfiguration.Default);
			statusHeaders.customProperties[ "BaseUrl" ] = fqdnBaseUrl;

			// Milliseconds, taken from the connection's CommandTimeout when it is set and
			// otherwise from ScriptTimeoutInterval. The deadline is fixed once, so 60000 means
			// polling stops one minute after this line.
			var timeout = Conn.CommandTimeout ?? ScriptTimeoutInterval;

			var endTime = DateTime.Now.AddMilliseconds(timeout);
			while (true)
			{
				// Cancellation and the deadline are both checked before each status request, so
				// either one takes effect within about one wait interval plus one request.
				if (_queryStateManager.CancelCurrentOperation)
				{
					throw new QueryCancelledException("Operation cancelled");
				}
				if (DateTime.Now > endTime)
				{
					throw new TimeoutException("Action timeout");
				}

				var statusResponse = JsonRequest<TaskResponse>(Conn, statusUrl, statusHeaders);
				var newStatus = statusResponse.taskState;

				// Only the exact state "COMPLETE" leaves the loop. Every other taskState value
				// keeps polling until the deadline.
				if (newStatus == "COMPLETE")
				{
					// The continue skips the sleep below, so the next status request is sent at
					// once.
					if (statusResponse.result == null)
					{
                        continue;
					}

					if (!statusResponse.result.successful)
					{								
						// The server messages are joined with a blank line between them, under a
						// localized header line.
						var messages = GetMessages(statusResponse);
						throw new DataException(TextResources.GetString("RunScriptErrored", LangID) + Environment.NewLine + messages.Join(Environment.NewLine + Environment.NewLine));
					}

					return GatherResults(Conn, fqdnBaseUrl, statusResponse);
				}

				Thread.Sleep(ScriptWaitInterval);
			}
		}

		/// <summary>
		/// Collects details from the top-level result and from every nested result, then drops
		/// entries without local message text and converts the rest. Distinct runs on the detail
		/// objects before their text is taken, so duplicates are removed by the Detail type's
		/// equality, not by the text. The sequence is lazy and is evaluated again each time it is
		/// enumerated.
		/// </summary>
		private IEnumerable<string> GetMessages(TaskResponse statusResponse)
		{
			return statusResponse.result.details
				.Concat(statusResponse.result.nestedDetails.SelectMany(nd => nd.details))
				.Where(d => !d.localMessageText.IsNullOrEmpty())
				.Distinct()
				.Select(d => d.localMessageText.OEMToUnicode());
		}

		string GetFqdnBaseUrl(Connection Conn)
		{
			var headers = ToUiPath(RequestConfiguration.Default);

			var url = GetModelUrl(Conn) + "/fqdn";
			var fqdn = StringRequest(Conn, url, headers);

			var baseUrl = "https://" + fqdn;
			return baseUrl;
		}		

		/// <summary>
		/// The list always starts with a successful Status, then one Message. The message holds the
		/// server messages joined by newlines, or the localized completion text when there are
		/// none. One File follows for each "exportSucceeded" detail.
		/// </summary>
		private object GatherResults(Connection conn, string baseUrl, TaskResponse statusResponse)
		{
			var ret = new List<ExecutableScriptResult>();

			ret.Add(new ExecutableScriptResult.Status { Success = true });

			var messages = GetMessages(statusResponse);
			if (messages.Any())
			{
				ret.Add(new ExecutableScriptResult.Message { MessageText = messages.Join(Environment.NewLine).ToString() });
			}
			else
			{
				ret.Add(new ExecutableScriptResult.Message { MessageText = TextResources.GetString("RunScriptComplete", LangID) });
			}

			// The top-level result comes first, then each nested result in order. Any of them can
			// contribute files.
			foreach (var res in new[] { statusResponse.result }.Concat(statusResponse.result.nestedDetails))
			{
				foreach (var d in res.details)
				{
					if (d.type == "exportSucceeded")
					{
						var file = DownloadExport(conn, baseUrl, res, d);
						ret.Add(file);
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// The file id comes from the result's objectId. The export info is requested first, then
		/// the id is looked up in the model's full file list to get the name and chunk count.
		/// </summary>
		private ExecutableScriptResult.File DownloadExport(Connection conn, string baseUrl, TaskResponse.Result result, TaskResponse.Detail details)
		{
			var fileId = result.objectId;

			var fileHeaders = ToCollaborationActionsService(RequestConfiguration.Default);
			fileHeaders.customProperties[ "BaseUrl" ] = baseUrl;

			var fileInfoUrl = GetModelUrl(conn) + "/exports/" + fileId;
			// The export info response is not used. The request only has to succeed.
			JsonRequest<ExportFileDefinition>(conn, fileInfoUrl, fileHeaders);

			var fileListUrl = GetModelUrl(conn) + "/files";
			var list = JsonRequest<FileDefinitionList>(conn, fileListUrl, fileHeaders);
			var fileDefinition = list.files.FirstOrDefault(f => f.id == fileId);
			// An id missing from the file list ends the download with ArgumentOutOfRangeException.
			if (fileDefinition == null)
			{
				throw new ArgumentOutOfRangeException(nameof(fileId));
			}

			var fileName = fileDefinition.name;

			byte[] content;
			using (var fileData = new MemoryStream())
			{
				// Chunks are fetched one after another and appended in index order, so a
				// chunkCount of 3 reads chunks 0, 1 and 2. A chunkCount of 0 yields empty content.
				for (int i = 0; i < fileDefinition.chunkCount; i++)
				{
					var chunkUrl = GetModelUrl(conn) + string.Format("/files/{0}/chunks/{1}", fileId, i);
					var chunkBytes = BinaryRequest(conn, chunkUrl, fileHeaders);
					fileData.Write(chunkBytes, 0, chunkBytes.Length);						
				}

				content = fileData.ToArray();
			}

			return new ExecutableScriptResult.File { Name = fileName, Content = content };
		}
		

		/// <summary>
		/// Both ends are formatted as invariant "yyyy-MM-dd", so the time of day and the offset are
		/// dropped and the server receives whole dates.
		/// </summary>
		public override CellHistory GetCellHistory(Connection Conn, string[] tuple, DateTimeOffset from, DateTimeOffset to)
		{
			var parameters = new Dictionary<string, object>
			{
				{ "historyDuration", "RANGE" },
				{ "historyFromDate", from.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) },
				{ "historyToDate", to.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) },
			};

			return GetCellHistory(Conn, tuple, parameters);
		}

		/// <summary>
		/// Only four exact spans are accepted: 24 hours gives "24", 7 days gives "7", 30 days gives
		/// "30" and TimeSpan.MaxValue gives "ALL". Any other span throws. One day equals 24 hours,
		/// so TimeSpan.FromDays(1) also maps to "24".
		/// </summary>
		public override CellHistory GetCellHistory(Connection Conn, string[] tuple, TimeSpan duration)
		{
			string historyDuration;
			if (duration == TimeSpan.FromHours(24))
			{
				historyDuration = "24";
			}
			else if (duration == TimeSpan.FromDays(7))
			{
				historyDuration = "7";
			}
			else if (duration == TimeSpan.FromDays(30))
			{
				historyDuration = "30";
			}
			else if (duration == TimeSpan.MaxValue)
			{
				historyDuration = "ALL";
			}
			else
			{
				throw new ArgumentOutOfRangeException(nameof(duration));
			}
			
			var parameters = new Dictionary<string, object>
			{
				{ "historyDuration", historyDuration },
			};

			return GetCellHistory(Conn, tuple, parameters);
		}

        /// <summary>
        /// Builds a GET_AUDIT_LOG system action filtered to the cell's coordinates, merges in the
        /// time parameters, and posts it to the refresh URL. It then reads the first action
        /// result's tab-separated audit log into a table.
        /// </summary>
        private CellHistory GetCellHistory(Connection Conn, string[] tuple, Dictionary<string,object> timeParameters)
        {
            var request = CreateRefreshRequest(Conn);

            var realTuple = GetRealTuple(Conn, tuple as IEnumerable<string>);
            var model = Conn.Database.Value;
            var cube = long.Parse(Conn.Cube.Value, System.Globalization.CultureInfo.InvariantCulture);

            request.requestType = "VIEW_REQUEST_SET"; // seems mandatory, even if empty - else it returns app id/version.

            // The cube id comes first, then the key of each tuple member outside the values
            // hierarchy. Cube 5 with member keys 11 and 12 gives "5, 11, 12", and the counts line
            // below gives "1 1 1".
            var coords = new [] { cube.ToString(System.Globalization.CultureInfo.InvariantCulture) }
				.Concat(realTuple.Where(mem => GetMemberProp(Conn, mem, PropertyId.HIERARCHY_UNIQUE_NAME) != ValuesHierarchyUniqueName)
								.Select(mem => GetKeyFromUniqueName(mem)))
				.ToArray();

            var coordsStr = string.Join(", ", coords);
            var countsStr = System.String.Join(" ", System.Linq.Enumerable.Repeat("1", coords.Length));

            request.systemActions = new List<Refresh.SystemAction>
            {
                new Refresh.SystemAction
                {
                    actionId = "GET_AUDIT_LOG",

                    parameters = new Dictionary<string, object>
                        {
                            { "filterAxesEntityLongIds", coordsStr },
                            { "filterAxesNestingCounts", countsStr },
                            { "includeFullModelHistory", false },
                            { "modelId", model },
                            { "saveOptions", false },
                        }
                }
            };

	        // Time parameters are written after the defaults, so a key they share with the
	        // defaults would replace the default value.
	        foreach(var p in timeParameters)
	        {
		        request.systemActions[0].parameters[p.Key] = p.Value;
	        }

            var headers = new RequestConfiguration
            {
                method = HttpMethod.Post,
                data = request
            };

            var refreshUrl = GetRefreshUrl(Conn);
            // Only the first system action result is read, matching the single action sent.
            var result = JsonRefreshRequest<Refresh.SystemActionResult>
                (Conn, refreshUrl, headers).result.systemActionResults[0];


            
            // Each flag starts true and is cleared by any non-empty cell in its column that fails
            // to parse. After all rows are read, a column whose flag is still set gets its strong
            // type.
            var intColumn = true;
            var dateColumn = true;
            var doubleColumn1 = true;
            var doubleColumn2 = true;

            var table = new System.Data.DataTable();
            bool first = true;
            foreach (var row in ReadDorriliaTsv(result.auditLog))
            {
                // The first non-empty line supplies the column names, and every column starts out
                // as a string column.
                if (first)
                {
                    foreach (var v in row)
                    {
						table.Columns.Add(v, ConstTypes.String);
                    }
                    
                    first = false;
                }
                else
                {
                    var values = new object[table.Columns.Count];
                    var i = 0;
                    foreach (var v in row)
                    {
                        // Empty fields are stored as null and skip parsing, so they never clear a
                        // flag.
                        if (string.IsNullOrEmpty(v))
                        {
                            values[i] = null;
                            i++;
                            continue;
                        }

                        switch (i)
                        {
                            // Column 0 is parsed as a long, column 1 as an exact "yyyy-MM-dd
                            // HH:mm:ss" date, and columns 5 and 6 as doubles. Other columns keep
                            // their text.
                            case 0:
                            {
                                if (long.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long l))
                                    values[i] = l;
                                else
                                {
                                    intColumn = false;
                                    values[i] = v;
                                }

                                break;
                            }
                            case 1:
                            {
                                if (System.DateTime.TryParseExact(
                                        v,
                                        "yyyy-MM-dd HH:mm:ss",
                                        System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.None,
										out System.DateTime dt))
                                    values[i] = dt;
                                else
                                {
                                    dateColumn = false;
                                    values[i] = v;
                                }

                                break;
                            }
                            // Columns 5 and 6 share one parse but keep separate flags, so either
                            // can keep its string type on its own.
                            case 5:
                            case 6:
                            {
                                if (double.TryParse(v, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d))
                                    values[i] = d;
                                else
                                {
                                    if (i == 5) doubleColumn1 = false;
                                    if (i == 6) doubleColumn2 = false;
                                    values[i] = v;
                                }

                                break;
                            }
                            default:
                                values[i] = v;
                                break;
                        }
                        i++;
                    }

	    			table.Rows.Add(values);
                }
            }

                // The count guards skip columns that don't exist. An empty audit log leaves the
                // table with no columns and every flag still true, and nothing is retyped.
                if (intColumn && table.Columns.Count > 0)
                {
                    ReplaceColumnWithStrongType(table, 0, ConstTypes.Long);
                }
                if (dateColumn && table.Columns.Count > 1)
                {
                    ReplaceColumnWithStrongType(table, 1, ConstTypes.DateTime);
                }
                if (doubleColumn1 && table.Columns.Count > 5)
                {
                    ReplaceColumnWithStrongType(table, 5, ConstTypes.Double);
                }
                if (doubleColumn2 && table.Columns.Count > 6)
                {
                    ReplaceColumnWithStrongType(table, 6, ConstTypes.Double);
                }



            return new CellHistory(tuple, table);
        }

        /// <summary>
        /// Splits only on CRLF and skips empty lines. A lone LF stays inside a line. Each line is
        /// split on tabs and every field is converted. The result is lazy.
        /// </summary>
        IEnumerable<IEnumerable<string>> ReadDorriliaTsv(string str)
        {
            var lines = str.Split("\r\n");
            foreach(var l in lines.Where(l => !l.IsNullOrEmpty()))
            {
                yield return l.Split('\t').Select(v => v.OEMToUnicode());
            }
        }

        /// <summary>
        /// The new column gets a GUID suffix because a table can't hold two columns with the same
        /// name. It is moved to the old column's index, filled, and renamed to the original name
        /// once the old column is removed. The caption is carried over.
        /// </summary>
        void ReplaceColumnWithStrongType(System.Data.DataTable dt, int columnIndex, Type newType)
        {
            var col = dt.Columns[columnIndex];
            var colName = col.ColumnName;
			var caption = col.Caption;

            var column = new System.Data.DataColumn(colName + Guid.NewGuid().ToString(), newType)
            {
				Caption = caption
			};
            
            dt.Columns.Add(column);
            // Set before the removal, so once the old column is gone the new one sits exactly at
            // columnIndex.
            column.SetOrdinal(columnIndex);

            foreach (System.Data.DataRow r in dt.Rows)
            {
                var v = r[col];
                // Null and DBNull cells are not copied, so they stay DBNull in the new column.
                if (v != null && v != System.DBNull.Value)
                    r[column] = v;
            }

            dt.Columns.Remove(col);

            column.ColumnName = colName;
        }

        /// <summary>
        /// The drill-down level is always 0. The tuple's member keys are split by position: the
        /// first goes to rows, the second to columns and the rest to pages. Keys 11, 12, 13 and 14
        /// give rows [[11]], columns [[12]] and pages [[13, 14]], with the cube as the static
        /// context.
        /// </summary>
        public override FormulaDrilldownResult GetFormulaDrilldown(Connection Conn, string[] tuple)
        {
            int level = 0;

            var request = CreateRefreshRequest(Conn);

            var realTuple = GetRealTuple(Conn, tuple as IEnumerable<string>);
            var model = Conn.Database.Value;
            var cube = long.Parse(Conn.Cube.Value, System.Globalization.CultureInfo.InvariantCulture);

            request.requestType = "VIEW_REQUEST_SET"; // seems mandatory, even if empty.

            // This query is lazy and runs again for each Take and Skip below. Every member key
            // must be an integer, or long.Parse throws.
            var gridView = realTuple.Select(m => long.Parse(GetKeyFromUniqueName(m), System.Globalization.CultureInfo.InvariantCulture));
			var rowAxis = new long[][] { gridView.Take(1).ToArray() };
            var colAxis = new long[][] { gridView.Skip(1).Take(1).ToArray() };
            var pageAxis = new long[][] { gridView.Skip(2).ToArray() };

            var cells = new Dictionary<string, object>
            {
				{ "rowEntityLongIds", rowAxis },
				{ "columnEntityLongIds", colAxis },
				{ "currentPageEntityLongIds" , pageAxis },
                { "staticContextEntityLongIds", new[] { new [] { cube } } }
            };

            request.systemActions = new List<Refresh.SystemAction>
            {
                new Refresh.SystemAction
                {
                    actionId = "DRILL_DOWN",

                    parameters = new Dictionary<string, object>
                        {
                            { "cells", cells },
                            { "drillDownId", "DrillDown-" + level },
                            { "drillDownLevel", level },
                            { "modelId", model },
                        }
                }
            };

            var headers = new RequestConfiguration
            {
                method = HttpMethod.Post,
                data = request
            };

            var refreshUrl = GetRefreshUrl(Conn);
            var result = JsonRefreshRequest<Refresh.FormulaDrilldownActionResult>
                (Conn, refreshUrl, headers).result.systemActionResults[0];

            var dd = new FormulaDrilldownResult(result.drillDownTitleLines);
            
            if (!string.IsNullOrEmpty(result.infoMessages))
            {
	            // Info messages come first, wrapped in a div at layout position "r0c0", ahead of
	            // any dashboard element.
	            dd.DashboardElements.Add(new FormulaDrilldownResult.TextDashboardElement("<div class='message'>" + result.infoMessages + "</div>", "r0c0"));
            }

            if (result.drillDownDashboard == null)
            {
	            // This is valid. When there are no impacting cells and we're at the deepest level of the drilldown.
	            return dd;
            }
            
            // All text elements are added before all grid elements, whatever their order in the
            // dashboard, and each keeps its own layout position.
            foreach (var textElement in result.drillDownDashboard.dashboardElements.Where(el => el.dashboardElementType == DashboardElementTypes.Text))
            {
	            dd.DashboardElements.Add(new FormulaDrilldownResult.TextDashboardElement(textElement.value, textElement.layoutPosition));
            }
            foreach (var gridElement in result.drillDownDashboard.dashboardElements.Where(el => el.dashboardElementType == DashboardElementTypes.Grid))
            {
	            // Each grid becomes a report that is run through ExecuteQueryReader right away,
	            // and the element holds both the report and the filled reader.
	            var report = GetFormulaDrilldownGridReport(Conn, gridElement);

	            var gridReader = new Readers.MemberInfoAndDataReader();
	            ExecuteQueryReader(report, gridReader);
                
	            dd.DashboardElements.Add(new FormulaDrilldownResult.GridDashboardElement(report, gridReader, gridElement.layoutPosition));
            }

            return dd;
        }

        /// <summary>
        /// The first static context identifier, with underscores trimmed, must match a cube name.
        /// An optional second identifier names a line item to add to the report.
        /// </summary>
        private Report GetFormulaDrilldownGridReport(Connection conn, Refresh.FormulaDrilldownDashboardElement grid)
        {
			var context = grid.viewDefinition.staticContextIdentifiers[0].Trim('_');
	        string li = null;
	        if (grid.viewDefinition.staticContextIdentifiers.Length > 1)
	        {
				li = grid.viewDefinition.staticContextIdentifiers[1].Trim('_');

	        }
            var cube = GetCubes(conn).FirstOrDefault(m => m[ PropertyId.CUBE_NAME ] == context);

            // Copy the query, for the reports, but use the new cube
            var dc = new Connection();
            // A copy is used so the caller's connection keeps its own cube while the report
            // targets the drill-down cube.
            dc.CopyFrom(conn);
            dc.Cube = new StringVariable(cube[ PropertyId.CUBE_NAME ]);
            UpdateRenamedConnection(dc);

            var report = new Report
            {
                Connection = dc
            };

	        // The null check covers only the axis specification. A missing specification passes
	        // null rules to SetupFormulaDrilldownAxis.
	        var rowAxisSetup = grid.viewDefinition.rowAxisSpecification?.axisDefinition.selectionDefinition.selectionRules;
	        var colAxisSetup = grid.viewDefinition.columnAxisSpecification?.axisDefinition.selectionDefinition.selectionRules;

	        report.Axes[ Axes.Rows ].Dimensions.AddRange(SetupFormulaDrilldownAxis(dc, rowAxisSetup));
	        report.Axes[ Axes.Columns ].Dimensions.AddRange(SetupFormulaDrilldownAxis(dc, colAxisSetup));
	        foreach (var pageAxisSpecification in grid.viewDefinition.pageAxisSpecifications)
	        {
		        var pageAxisSetup = pageAxisSpecification.axisDefinition.selectionDefinition.selectionRules;
		        report.Axes[ Axes.Pages ].Dimensions.AddRange(SetupFormulaDrilldownAxis(dc, pageAxisSetup));
	        }

	        if (li != null)
	        {
		        string lineItemHierarchyUniqueName;
		        try
		        {
			        lineItemHierarchyUniqueName = GetHierarchies(conn).Find(h => h[PropertyId.HIERARCHY_NAME] == "Line Items")[ PropertyId.HIERARCHY_UNIQUE_NAME ];

			        var memberUniqueName = GetMemberUniqueName(lineItemHierarchyUniqueName, li);

			        var member = InitMember(dc, memberUniqueName);

			        var lineItemsDimension = InitDimension(dc, lineItemHierarchyUniqueName);

			        lineItemsDimension.MemberSelections.Add(new MemberSelection(member, MemberSelectionType.Member));

                    // The line-item dimension goes to the first empty axis, rows before columns,
                    // and to pages when both already have dimensions.
                    var targetAxis =
                        report.Axes[Axes.Rows].Dimensions.Count == 0 ? Axes.Rows :
                        report.Axes[Axes.Columns].Dimensions.Count == 0 ? Axes.Columns:
                        Axes.Pages;

			        report.Axes[ targetAxis ].Dimensions.Add(lineItemsDimension);
		        }
		        catch
		        {
					_logger.Verbose("Couldn't find line item {li} when setting up drilldown report", li);
		        }
	        }
            
            return report;
        }
    }
}
