/*
 * Implements the write side of a REST data accessor: cellset cleanup, error-code mapping,
 * non-query execution, query readers and cell and attribute writeback. Query readers either run
 * MDX or execute a saved view, then hand the resulting cellset to a reader handler; a cellset is
 * deleted when reading ends unless the report keeps it, in which case its ID is stored on the
 * report and removed before the next run. Writeback groups instructions by allocation method and
 * cellset ID, sends each group as one batch request when the server allows it, and otherwise sends
 * one request per cell. Spreading instructions are turned into coded value strings, with optional
 * reference-cell clauses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using TalmeVio;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;

using _XC = TalmeVio.Core;

namespace TalmeVio.Data.TM1
{
	public partial class DataAccessor : HttpJsonDataAccessorBase, ICubeDefinitionChangeDataAccessor
	{
		/// <summary>
		/// Starts a delete without awaiting it; if the fire-and-forget call throws
		/// InvalidOperationException, it falls back to a blocking delete. In that fallback a 404 is
		/// ignored, so deleting a cellset that no longer exists is not an error. Any other HTTP
		/// failure propagates to the caller.
		/// </summary>
		private void DeleteCellset(Connection Conn, string cellsetID)
		{
			// Don't wait for the result
#pragma warning disable CA2016 // Can't query if the method has a cancellation token overload
			try
			{ this.DeleteCellsetAsync(Conn, cellsetID).FireAndForget(); }
#pragma warning restore CA2016
			catch (InvalidOperationException) // We're not in an asynchronous context
			{
				try
				{ this.DeleteCellsetSync(Conn, cellsetID); }
				catch (HttpRequestExceptionWithDetails hex) when (hex.StatusCode == HttpStatusCode.NotFound) {}
			}
		}

		/// <summary>
		/// Sends an HTTP DELETE to the cellset's reference path and returns the pending task
		/// without awaiting it.
		/// </summary>
		private Task DeleteCellsetAsync(Connection Conn, string cellsetID)
		{
			ObjectReference reference = new CellsetReference(cellsetID);
			string Url = reference.GetReferencePath();
			RequestConfiguration config = this.MakeConfig(HttpMethod.Delete);
			return base.SendRequestAsync(Conn, Url, config);
		}

		/// <summary>
		/// Blocking twin of DeleteCellsetAsync: the same path and DELETE method, but it waits for
		/// the response so that errors surface to the caller.
		/// </summary>
		private void DeleteCellsetSync(Connection Conn, string cellsetID)
		{
			ObjectReference reference = new CellsetReference(cellsetID);
			string Url = reference.GetReferencePath();
			RequestConfiguration config = this.MakeConfig(HttpMethod.Delete);
			base.SendRequest(Conn, Url, config);
		}

		protected override bool IsAdomdException(Exception ex)
		{
			return false;
		}

		/// <summary>
		/// Two cases map to the unauthorised error code: an HTTP 401 found in the exception, or a
		/// ConnectionException whose reason is RequiresLogon. The 401 check runs first. Any other
		/// exception sets errorCode to 0 and returns false, so the caller's generic handling
		/// applies.
		/// </summary>
		protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
		{
			var te = ex.FindException<HttpRequestExceptionWithDetails>(hex =>
				{ return hex.StatusCode == HttpStatusCode.Unauthorized; });

			if (te != null)
			{
				// OriginalMessage "An error occurred while sending the request. Authentication failed"
				errorCode = (int)TalmeVioErrorCodes.UnauthorisedException;
				return true;
			}

			var ce = ex.FindException<ConnectionException>(cex =>
				cex.Reason == ConnectionException.Reasons.RequiresLogon);

			if (ce != null)
			{
				errorCode = (int)TalmeVioErrorCodes.UnauthorisedException;
				return true;
			}

			errorCode = 0;
			return false;
		}

		public override bool CheckCubeIsAvailable(Connection conn)
		{
			return true;
		}

		/// <summary>
		/// Script instructions take the process-execution path; every other instruction goes to the
		/// base implementation.
		/// </summary>
		public override object ExecuteNonQuery(Connection Conn, CustomInstruction Instruction)
		{
			if (Instruction is ExecutableScriptInstruction instruction)
			{
				return ExecuteNonQuery(Conn, instruction);
			}

			// This can throw an exception
			return base.ExecuteNonQuery(Conn, Instruction);
		}

		/// <summary>
		/// The MDX runs through the cellset endpoint with the final flag set to true, and the
		/// result is discarded; the return value is 0 in every case.
		/// </summary>
		public override object ExecuteNonQuery(Connection Conn, string Mdx)
		{
			this.ExecuteMDXCellset(Conn, "ExecuteMDX", Mdx, true);

			return 0;
		}

		/// <summary>
		/// Needs two requests in order. The process definition is fetched first so that only
		/// parameters the process declares are sent, taken in the process's own order. A variable
		/// the process does not declare is dropped, and a declared parameter with no matching
		/// variable is left out, so the server presumably applies its own default.
		/// </summary>
		private int ExecuteNonQuery(Connection Conn, ExecutableScriptInstruction Instruction)
		{
			var pr = new ProcessReference(Instruction.ScriptName);

			string Url = pr.GetReferencePath();
			// First get the Process to work out the types of the parameters
			Process process = base.JsonRequest<Process>(Conn, Url);

			var parameters = new List<NameValuePair>();
			// Check the defined parameters
			foreach (ProcessParameter parameter in process.Parameters)
			{
				IVariable variable;
				if (Instruction.Variables.TryGetValue(parameter.Name, out variable))
				{
					parameters.Add(new NameValuePair { Name = parameter.Name, Value = variable.BoxedValue });
				}
			}

			// Now execute it
			var par = new ExecuteProcessParameters
			{
				ProcessReference = pr,
				Parameters = parameters.ToArray()
			};

			// The execute action is appended to the same process path that was used to read the
			// definition.
			Url = pr.GetReferencePath() + "/tm1.ExecuteWithReturn";
			RequestConfiguration rConfig = this.MakeConfig(HttpMethod.Post, par);
			ProcessExecuteResultResponse response = base.JsonRequest<ProcessExecuteResultResponse>(Conn, Url, rConfig);

			if (response != null)
			{
				switch (response.ProcessExecuteStatusCode)
				{
					case ProcessExecuteResultResponse.ProcessExecuteStatusCodes.CompletedSuccessfully:
						// We're done
						break;
					case ProcessExecuteResultResponse.ProcessExecuteStatusCodes.Aborted:
						break;
					case ProcessExecuteResultResponse.ProcessExecuteStatusCodes.HasMinorErrors:
						break;
					case ProcessExecuteResultResponse.ProcessExecuteStatusCodes.QuitCalled:
						break;
					case ProcessExecuteResultResponse.ProcessExecuteStatusCodes.CompletedWithMessages:
						break;
					case ProcessExecuteResultResponse.ProcessExecuteStatusCodes.RollbackCalled:
						break;
				}
			}

			// The status is inspected above, but the method returns 0 for every status, including
			// a null response.
			return 0;
		}

		/// <summary>
		/// Any cellset kept from a previous run is deleted and its ID cleared before the new query,
		/// so a report holds at most one server cellset at a time.
		/// </summary>
		public override void ExecuteQueryReader(Report Report, QueryReaderHandler Handler)
		{
			if (Report.ServerResourceID != null)
			{
				this.DeleteCellset(Report.Connection, Report.ServerResourceID);
				Report.ServerResourceID = null;
			}

			bool deleteOnFinish = !Report.RetainServerResource;

			CellsetResponse response;
			// With a null View, the ?. operator gives null, !null stays null, and ?? turns it into
			// false. The view path is therefore taken only when a View exists and its value is
			// non-empty.
			if (!Report.View?.Value.IsNullOrEmpty() ?? false)
			{
				response = this.ExecuteViewQueryReaderAndGetCellset(Report, Handler, deleteOnFinish);
			}
			else
			{
				response = this.ExecuteQueryReaderAndGetCellset(Report, Handler, deleteOnFinish);
			}

			// Only a retained cellset keeps its ID. deleteOnFinish was false in that case, so the
			// ID still refers to a live server object.
			if (Report.RetainServerResource)
				// Store the cellset identifier
				Report.ServerResourceID = response.ID;
		}

		protected override void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, TalmeVio.Data.AnalysisServices.MdxCommandPropertyCollection? commandProperties = null)
		{
			this.ExecuteQueryReaderAndGetCellset(Conn, Mdx, Handler, true);
		}

		/// <summary>
		/// The alias properties are attached to the report only while the command text is
		/// generated. They are removed in the finally block even if generation throws, and the
		/// select-axis count is read afterwards, from the restored report.
		/// </summary>
		private CellsetResponse ExecuteQueryReaderAndGetCellset(Report Report, QueryReaderHandler Handler, bool deleteCellset)
		{
			// Determine the member properties we're going to need
			CellsetPropertyInfo properties = this.GetRequestedProperties(Report);

			string commandText;
			List<MemberProperty>? propsForAlias = null;
			int selectAxisCount;
			try
			{
				// We need to add properties to the tuples if we have renamed any cube with aliases, and there isn't a property explicitly specified for all tuples on the selected axes already.
				propsForAlias = this.AddPropertiesForCubeAliases(Report, properties);
				commandText = this.GetCommandText(Report);
			}
			finally
			{
				if (propsForAlias != null)
					// Make sure we don't mess up the state of the original Report object (which could happen if exceptions are thrown when the MDX query is generated)
					foreach (MemberProperty prop in propsForAlias)
						prop.MemberProperties.Remove(prop);
			}

			selectAxisCount = this.GetSelectAxisCount(Report);

			return this.ExecuteMDXCellsetQueryReader(Report.Connection, commandText, deleteCellset, Handler, properties, selectAxisCount);
		}

		/// <summary>
		/// Raw-MDX variant: it requests no member properties, and selectAxisCount defaults to -1
		/// when the caller has none.
		/// </summary>
		private CellsetResponse ExecuteQueryReaderAndGetCellset(Connection Conn, string Mdx, QueryReaderHandler Handler, bool deleteCellset, int selectAxisCount = -1)
		{
			return this.ExecuteMDXCellsetQueryReader(Conn, Mdx, deleteCellset, Handler, null, selectAxisCount);
		}


		/// <summary>
		/// Builds a title slice from the first axis only. Every selection item adds one element,
		/// and a custom selection item is expanded into one validated element per member it lists.
		/// For example, a custom item listing "A;B" (if GetMembers splits it that way) adds two
		/// elements, while an ordinary item adds its UniqueName.
		/// </summary>
		private CellsetResponse ExecuteViewQueryReaderAndGetCellset(Report Report, QueryReaderHandler Handler, bool deleteCellset)
		{
			Connection Conn = Report.Connection;

			var mdxElements = new List<string>();
			foreach (TalmeVio.Data.ReportDefinition.Dimension dimension in Report.Axes[0].Dimensions)
			{
				var selecteditems = dimension.MemberSets.SelectMany(set => set.MemberSelections).Select(sel => sel.Item).ToList();
				// A dimension with no selections sends no title element.
				if (selecteditems.Count == 0)
				{
					// There are no selections for the dimension - these get excluded by the view filter rather than using the dimensions default member
					continue;
				}
				else
				{
					foreach (SelectionItem mem in selecteditems)
					{
						if (mem is CustomSelectionItem csi)
						{
							foreach (string individualMem in csi.GetMembers())
							{
								string validatedUN = this.ValidateCaption(Report.Connection, dimension.UniqueName, individualMem, Report.CustomSelectionItemMemberMode);
								mdxElements.Add(validatedUN);
							}
						}
						else
						{
							mdxElements.Add(mem.UniqueName);
						}
					}
				}
			}

			// Empty-row and empty-column suppression comes from the report's NonEmpty flags, and
			// each collected element name becomes an element reference for the titles.
			var parameters = new ExecuteViewParameters
			{
				SuppressEmptyColumns = Report.Axes[Axes.Columns].NonEmpty,
				SuppressEmptyRows = Report.Axes[Axes.Rows].NonEmpty,

				TitlesReference = mdxElements.Select(mem => CreateElementReference(Conn, mem)).ToArray()
			};

			// The view's schema properties supply its real name and private flag, which the view
			// reference path needs. The path is built against the connection's current cube.
			Dictionary<string, string> view = this.GetViewProps(Conn, Report.View!.Value);
			string viewName = view["VIEW_NAME"];
			bool isPrivate = SchemaStringToBool(view["TM1_VIEW_ISPRIVATE"]);
			ObjectReference reference = new ViewReference(Conn.Cube!.Value, viewName!, isPrivate);

			string SliceTupleSelectClause = this.GetCellsetExpansionString(Handler, Conn);

			// The expansion clause comes from the handler, so the server returns only the cellset
			// parts the handler will read.
			string Url = reference.GetReferencePath() + "/tm1.Execute" + SliceTupleSelectClause;

			return this.RequestCellsetQueryReader(Conn, Url, HttpMethod.Post, parameters, deleteCellset, Handler, null, 2);
		}

		public override Stream ExecuteQueryReader(Connection Conn, string Mdx)
		{
			throw new NotImplementedException();
		}

		public override Stream ExecuteQueryRowsetReader(Connection Conn, string Mdx)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Only strings starting with the drillthrough prefix can run here; anything else throws
		/// ArgumentException with the query text.
		/// </summary>
		protected override void ExecuteQueryReader(Connection Conn, string Mdx, RowsetReaderHandler Handler, bool isDrillthrough)
		{
			if (Mdx.StartsWith(DrillthroughProcessPrefix))
			{
				this.ExecuteDrillthroughReader(Conn, Mdx, Handler, isDrillthrough);
				return;
			}

			throw new ArgumentException("Can not run the query: " + Mdx);
		}

		protected override void ExecuteQueryRowsetReader(Connection Conn, string Mdx, RowsetReaderHandler Handler)
		{
			this.ExecuteQueryReader(Conn, Mdx, Handler, false);
		}

		/// <summary>
		/// Asks for one cell of a retained cellset, addressed by ordinal, and selects only its
		/// PicklistValues.
		/// </summary>
		public override List<object> GetPicklistValues(Connection conn,
			string serverResourceID,
			int cellOrdinal,
			(Axes[] Axes, string[] MemberExpressions, string[] HierarchyExpressions) cellMembers)
		{
			string Endpoint = new CellsetCellReference(serverResourceID, cellOrdinal).GetReferencePath();

			Endpoint += "?$select=PicklistValues";

			var cellInfoResponse = this.JsonRequest<CellsetCellResponse>(conn, Endpoint);

			// No picklist gives null, not an empty list, so callers must check for null.
			if (cellInfoResponse.PicklistValues == null || cellInfoResponse.PicklistValues.Length == 0)
				return null;

			var result = new List<object>(cellInfoResponse.PicklistValues.Length);
			result.AddRange(cellInfoResponse.PicklistValues);

			return result;
		}

		/// <summary>
		/// The accessor's own methods go at the front, ahead of the base list. For example, if the
		/// base returns [A, B] and a cellset context exists, the result is ["TM1_CUBE_SPREAD",
		/// "TM1_CELLSET_SPREAD", A, B]; without a context, the result is ["TM1_CUBE_SPREAD", A, B].
		/// </summary>
		public override List<string> GetWritebackAllocationMethods(Connection Conn, bool HasCellsetContext)
		{
			var ret = base.GetWritebackAllocationMethods(Conn, HasCellsetContext);
			// Insert the TM1 specific one first
			ret.Insert(0, "TM1_CUBE_SPREAD");
			if (HasCellsetContext)
				ret.Insert(1, "TM1_CELLSET_SPREAD");
			return ret;
		}

		/// <summary>
		/// Groups by allocation method and server resource ID. For example, three cube-spread
		/// writes plus two cellset-spread writes on cellset "c1" make two groups, and each group
		/// goes to ExecuteWritebackGroup separately. The string returned is empty.
		/// </summary>
		public override string ExecuteWriteback(Connection Conn, IEnumerable<ValueTuple> Instructions, WritebackOptions options)
		{
			// Group the instrucions into groups that can be sent in one request
			var instructionGroups =
					   Instructions.GroupBy(instruction => new
					   {
						   instruction.AllocationMethod,
						   instruction.ServerResourceID
					   });

			foreach (var instrGrup in instructionGroups.Select(instrGrup => instrGrup))
				this.ExecuteWritebackGroup(Conn, instrGrup, options);

			return "";
		}

		/// <summary>
		/// Tries a cube batch first, then a cellset batch. When neither applies, including the
		/// single-instruction case, each value is sent alone and unknown methods go to the base
		/// writeback one at a time.
		/// </summary>
		private string ExecuteWritebackGroup(Connection Conn, IEnumerable<ValueTuple> Instructions, WritebackOptions options)
		{
			if (this.CanExecuteWritebackBatchOnCube(Conn, Instructions))
				this.ExecuteWritebackBatchOnCube(Conn, Instructions);
			else if (this.CanExecuteWritebackBatchOnCellset(Conn, Instructions))
				this.ExecuteWritebackBatchOnCellset(Conn, Instructions);
			else
			{
				foreach (ValueTuple WritebackValue in Instructions)
				{
					switch (WritebackValue.AllocationMethod)
					{
						case "TM1_CUBE_SPREAD":
							this.ExecuteWritebackOnCube(Conn, WritebackValue);
							break;
						case "TM1_CELLSET_SPREAD":
							this.ExecuteWritebackOnCellset(Conn, WritebackValue);
							break;
						default:
							base.ExecuteWriteback(Conn, new ValueTuple[] { WritebackValue }, options);
							break;
					}
				}
			}

			return "";
		}

		/// <summary>
		/// Batching needs the server to advertise the Cube UpdateCells action, more than one
		/// instruction and every instruction using cube spread; a single instruction takes the
		/// per-cell path.
		/// </summary>
		private bool CanExecuteWritebackBatchOnCube(Connection Conn, IEnumerable<ValueTuple> Instructions)
		{
			if (!this.GetCapabilities(Conn).SupportsAction("Cube", "UpdateCells"))
				return false;

			if (Instructions.Count() > 1)
			{
				// Check if it's all just writeback values.
				if (Instructions.All(x => x.AllocationMethod == "TM1_CUBE_SPREAD"))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Same rules as the cube check, plus every instruction must target the same cellset,
		/// because the batch URL is built from the first instruction's ServerResourceID.
		/// </summary>
		private bool CanExecuteWritebackBatchOnCellset(Connection Conn, IEnumerable<ValueTuple> Instructions)
		{
			if (!this.GetCapabilities(Conn).SupportsAction("Cellset", "UpdateCells"))
				return false;

			if (Instructions.Count() > 1)
			{
				// Check if it's all just writeback values.
				if (Instructions.All(x => x.AllocationMethod == "TM1_CELLSET_SPREAD"))
				{
					// Are they all on the same cellset
					string? serverResId = Instructions.First().ServerResourceID;
					if (Instructions.All(x => x.ServerResourceID == serverResId))
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Every tuple member becomes an element reference. When addMissingDefaultMembers is set,
		/// each dimension missing from the tuple, other than sandbox dimensions, gets its default
		/// hierarchy's default member. The additions go after the tuple members, in
		/// DIMENSION_ORDINAL order. Example: dimensions Year(0), Region(1), Measure(2) and tuple
		/// [Region.X] give [Region.X, Year default, Measure default].
		/// </summary>
		private ElementReference[] TupleToSlice(Connection Conn, string?[] tuple, bool addMissingDefaultMembers)
		{
			// Convert the tuple into a slice reference
			List<ElementReference> references = tuple.Select(mem => this.CreateElementReference(Conn, mem!)).ToList();
			if (addMissingDefaultMembers)
			{
				// For TM1 we need a full MDX slice which means every dimension has to be represented
				foreach (var dim in this.GetDimensions(Conn).OrderBy(d => int.Parse(d["DIMENSION_ORDINAL"], CultureInfo.InvariantCulture)))
				{
					if (Properties.TM1.Dimension.IsSandbox(dim))
						continue;

					var dimName = dim["DIMENSION_NAME"];
					if (!references.Any(el => el.Dimension == dimName))
					{
						// The dimension isn't there so add the default member
						string? defaultMember = this.GetHierProp(Conn, dim["DEFAULT_HIERARCHY"], "DEFAULT_MEMBER");
						references.Add(this.CreateElementReference(Conn, defaultMember!));
					}
				}
			}
			return references.ToArray();
		}

		/// <summary>
		/// Writes one cell through a cube update that carries a full slice, so the target cell is
		/// fully specified even if the tuple named only some dimensions.
		/// </summary>
		private void ExecuteWritebackOnCube(Connection Conn, ValueTuple wb)
		{
			var par = new UpdateCubeParameters
			{
				CubeReference = new CubeReference(Conn.Cube!.Value),
				SliceReference = this.TupleToSlice(Conn, wb.Tuple, true)
			};

			this.SetWritebackValue(Conn, wb, par);

			RequestConfiguration rConfig = this.MakeConfig(HttpMethod.Post, par);
			base.JsonRequest<Response>(Conn, "Update", rConfig);
		}

		/// <summary>
		/// Writes one cell of a retained cellset, addressed by its ordinal. EndOrdinal is sent only
		/// when the range spans more than one cell; with begin equal to end it stays unset.
		/// </summary>
		private void ExecuteWritebackOnCellset(Connection Conn, ValueTuple wb)
		{
			int beginOrdinal = wb.CellOrdinal;
			// Currently the tuple always addresses a single cell
			int endOrdinal = wb.CellOrdinal;

			var par = new UpdateCellsetParameters
			{
				CellsetReference = new CellsetReference(wb.ServerResourceID!),
				BeginOrdinal = beginOrdinal
			};

			this.SetWritebackValue(Conn, wb, par);

			if (endOrdinal != beginOrdinal)
			{
				par.EndOrdinal = endOrdinal;
			}

			ObjectReference reference = new CellsetReference(wb.ServerResourceID!);
			string Url = reference.GetReferencePath() + "/tm1.Update";

			RequestConfiguration rConfig = this.MakeConfig(HttpMethod.Post, par);
			base.JsonRequest<Response>(Conn, Url, rConfig);
		}


		/// <summary>
		/// Builds one update per instruction, each with its own full slice and value, and sends all
		/// of them in a single UpdateCells POST against the connection's cube.
		/// </summary>
		private void ExecuteWritebackBatchOnCube(Connection Conn, IEnumerable<ValueTuple> Instructions)
		{
			var wb = Instructions.First();

			var proxyValues = new List<CubeUpdate>();

			var pars = new UpdateCubeCellsParameters();

			foreach (var iwb in Instructions)
			{
				var proxyValue = new CubeUpdate();
				proxyValue.TupleReference = this.TupleToSlice(Conn, iwb.Tuple, true);

				SetWritebackValue(Conn, iwb, proxyValue);

				proxyValues.Add(proxyValue);
			}

			pars.Updates = proxyValues.ToArray();

			var reference = new CubeReference(Conn.Cube!.Value);
			string Url = reference.GetReferencePath() + "/tm1.UpdateCells";
			RequestConfiguration rConfig = this.MakeConfig(HttpMethod.Post, pars);
			base.JsonRequest<Response>(Conn, Url, rConfig);
		}


		/// <summary>
		/// Addresses each cell by its cellset ordinal. Using the first instruction's
		/// ServerResourceID for the URL is valid only because CanExecuteWritebackBatchOnCellset
		/// required every instruction to share it.
		/// </summary>
		private void ExecuteWritebackBatchOnCellset(Connection Conn, IEnumerable<ValueTuple> Instructions)
		{
			var wb = Instructions.First();

			var proxyValues = new List<CellsetUpdate>();

			var pars = new UpdateCellsetCellsParameters();

			foreach (var iwb in Instructions)
			{
				var proxyValue = new CellsetUpdate();
				proxyValue.Ordinal = iwb.CellOrdinal;

				this.SetWritebackValue(Conn, iwb, proxyValue);

				proxyValues.Add(proxyValue);
			}

			pars.Updates = proxyValues.ToArray();

			string Url = new CellsetReference(wb.ServerResourceID!).GetReferencePath() + "/tm1.UpdateCells";
			RequestConfiguration rConfig = this.MakeConfig(HttpMethod.Post, pars);
			base.JsonRequest<Response>(Conn, Url, rConfig);
		}


		/// <summary>
		/// Values are keyed by XL3_UNIQUE_NAME and sent under PROPERTY_NAME, taken from the
		/// properties of the member's level. All keys are mapped before the request, so one unknown
		/// key throws MetadataException and nothing is written. The update is sent as a PATCH.
		/// </summary>
		public override void WritebackMemberProperties(Connection Conn, string? Member, Dictionary<string, object?> Values)
		{
			// Build the URL
			string Url = this.CreateElementReference(Conn, Member!).GetReferencePath() + DataAccessor.AttributesPath;

			string level = this.GetMemberProp(Conn, Member!, "LEVEL_UNIQUE_NAME")!;
			List<Dictionary<string, string>> properties = this.GetMemberPropertiesByLevel(Conn, level, true, true);

			var data = new Attributes();

			// Convert the Values into Attribute Names
			foreach (var kvp in Values)
			{
				Dictionary<string, string>? prop = properties.FirstOrDefault(p => p["XL3_UNIQUE_NAME"] == kvp.Key);

				if (prop == null)
					throw new Access.MetadataException("Could not find the property " + kvp.Key);

				data[prop["PROPERTY_NAME"]] = kvp.Value;
			}

			RequestConfiguration rConfig = this.MakeConfig(DataAccessor.HttpMethodPatch, data);
			base.JsonRequest<Response>(Conn, Url, rConfig);
		}

		/// <summary>
		/// Sets the Value string by the runtime type of NewValue. null becomes "C", the same code
		/// that Clear maps to; a double is formatted with the current culture; a string is sent as
		/// is; a spread instruction is turned into command text; any other type uses ToString().
		/// </summary>
		private void SetWritebackValue(Connection conn, ValueTuple wb, UpdateParameters wbParams)
		{
			string valStr;
			if (wb.NewValue == null)
				valStr = "C";
			else if (wb.NewValue is double doubleValue)
				valStr = doubleValue.ToString(this.CurrentCulture);
			else if (wb.NewValue is string stringValue)
				valStr = stringValue;
			else        // Spread Instruction
			if (wb.NewValue is SpreadInstruction instruction)
			{
				valStr = this.GetCommandText(conn, instruction);
				// Reference clauses are added only for the relative spreading methods, and only
				// when a reference tuple is given; only the first tuple of ReferenceTuple is used.
				if (SpreadingMethodHasReference(instruction.Method) && instruction.ReferenceTuple != null)
				{
					// The object that's being pointed at must always be on the TM1 server - there's no way to point at other servers
					wbParams.ReferenceCubeReference = new CubeReference(instruction.ReferenceCube ?? conn.Cube!.Value);

					using LessSpecificConnection refconn = this.GetLessSpecificConnection(conn, false, true, false);
					// The temporary connection's cube is switched to the reference cube so that
					// the element references resolve there. It is disposed when this if block
					// ends.
					refconn.Connection.Cube = new StringVariable(wbParams.ReferenceCubeReference.Cube);

					wbParams.ReferenceCellReference = instruction.ReferenceTuple.GetTuples().First().Select(mem
						=> this.CreateElementReference(refconn.Connection, mem)).ToArray();
				}
			}
			else
				valStr = wb.NewValue.ToString()!;

			wbParams.Value = valStr;
		}

		/// <summary>
		/// Maps each of the 15 spreading methods to its code prefix; an unmapped value throws
		/// NotImplementedException.
		/// </summary>
		private static string GetSpreadingMethodPrefix(SpreadInstruction.SpreadingMethods method)
		{
			switch (method)
			{
				case SpreadInstruction.SpreadingMethods.ProportionalSpread:    // Normal spread
					return "P";
				case SpreadInstruction.SpreadingMethods.EqualSpread:
					return "S";
				case SpreadInstruction.SpreadingMethods.Repeat:   // Repeat value
					return "R";
				case SpreadInstruction.SpreadingMethods.PercentChange:
					return "P%";
				case SpreadInstruction.SpreadingMethods.StraightLine:
					return "SL";
				case SpreadInstruction.SpreadingMethods.GrowthPercentage:
					return "GR";
				case SpreadInstruction.SpreadingMethods.Clear:
					return "C";
				case SpreadInstruction.SpreadingMethods.RelativeProportionalSpread:
					return "RP";
				case SpreadInstruction.SpreadingMethods.RelativePercentAdjustment:
					return "R%";
				case SpreadInstruction.SpreadingMethods.RepeatLeaves:
					return "LR";
				case SpreadInstruction.SpreadingMethods.EqualSpreadLeaves:
					return "LS";
				case SpreadInstruction.SpreadingMethods.LeafHold:
					return "H";
				case SpreadInstruction.SpreadingMethods.ReleaseLeafHold:
					return "RH";
				case SpreadInstruction.SpreadingMethods.ConsolidationHold:
					return "HC";
				case SpreadInstruction.SpreadingMethods.ReleaseConsolidationHold:
					return "RC";
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// True if <paramref name="method"/> includes an Action spreading operation
		/// </summary>
		/// <param name="method">The method</param>
		/// <returns><c>true</c> if the action field is used for <paramref name="method"/></returns>
		private static bool SpreadingMethodHasAction(SpreadInstruction.SpreadingMethods method)
		{
			// The result is used only in GetWritebackValue, where a method without an action has
			// its relative flag cleared.
			switch (method)
			{
				case SpreadInstruction.SpreadingMethods.ProportionalSpread:    // Normal spread
				case SpreadInstruction.SpreadingMethods.EqualSpread:
				case SpreadInstruction.SpreadingMethods.Repeat:   // Repeat value
				case SpreadInstruction.SpreadingMethods.PercentChange:
				case SpreadInstruction.SpreadingMethods.StraightLine:
				case SpreadInstruction.SpreadingMethods.GrowthPercentage:
				case SpreadInstruction.SpreadingMethods.RelativeProportionalSpread:
				case SpreadInstruction.SpreadingMethods.RelativePercentAdjustment:
				case SpreadInstruction.SpreadingMethods.RepeatLeaves:
				case SpreadInstruction.SpreadingMethods.EqualSpreadLeaves:
					return true;
				case SpreadInstruction.SpreadingMethods.Clear:
				case SpreadInstruction.SpreadingMethods.LeafHold:
				case SpreadInstruction.SpreadingMethods.ReleaseLeafHold:
				case SpreadInstruction.SpreadingMethods.ConsolidationHold:
				case SpreadInstruction.SpreadingMethods.ReleaseConsolidationHold:
				default:
					return false;
			}
		}

		/// <summary>
		/// True if <paramref name="method"/> includes an implicit value (writeback value)
		/// </summary>
		/// <param name="method">The method</param>
		/// <returns><c>true</c> if the value field is used for <paramref name="method"/></returns>
		private static bool SpreadingMethodHasValue(SpreadInstruction.SpreadingMethods method)
		{
			// Clear and the four hold and release methods carry no number, so GetWritebackValue
			// leaves the value part empty for them.
			switch (method)
			{
				case SpreadInstruction.SpreadingMethods.Clear:
				case SpreadInstruction.SpreadingMethods.LeafHold:
				case SpreadInstruction.SpreadingMethods.ReleaseLeafHold:
				case SpreadInstruction.SpreadingMethods.ConsolidationHold:
				case SpreadInstruction.SpreadingMethods.ReleaseConsolidationHold:
					return false;
				default:
					return true;
			}
		}

		/// <summary>
		/// True if spreading method includes a second value (e.g. SmallestLeafSpread
		/// </summary>
		/// <param name="method">Spreading method</param>
		/// <returns>true iff the spreading method uses 2 values</returns>
		private static bool SpreadingMethodHasValue2(SpreadInstruction.SpreadingMethods method)
		{
			// Only StraightLine and GrowthPercentage add a second value, written after a colon.
			switch (method)
			{
				case SpreadInstruction.SpreadingMethods.StraightLine:
				case SpreadInstruction.SpreadingMethods.GrowthPercentage:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// True if the spreading method uses reference clauses
		/// </summary>
		/// <param name="method">Spreading method</param>
		/// <returns>True if the spreading method uses reference clauses</returns>
		private static bool SpreadingMethodHasReference(SpreadInstruction.SpreadingMethods method)
		{
			switch (method)
			{
				case SpreadInstruction.SpreadingMethods.RelativeProportionalSpread:
				case SpreadInstruction.SpreadingMethods.RelativePercentAdjustment:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Direction flags may be combined and are always written in the order Up, Down, Left,
		/// Right. For example, Down|Right gives "^&gt;", and no flags give "".
		/// </summary>
		private static string GetSpreadingDirectionPrefix(SpreadInstruction.SpreadingDirections direction)
		{
			string ret = "";
			if (direction.HasFlag(SpreadInstruction.SpreadingDirections.Up))
				ret += "|";

			if (direction.HasFlag(SpreadInstruction.SpreadingDirections.Down))
				ret += "^";

			if (direction.HasFlag(SpreadInstruction.SpreadingDirections.Left))
				ret += "<";

			if (direction.HasFlag(SpreadInstruction.SpreadingDirections.Right))
				ret += ">";

			return ret;
		}

		private string GetWritebackValue(SpreadInstruction instr)
		{
			return this.GetWritebackValue(instr.Method, instr.Value, instr.Value2, instr.Relative, instr.Direction);
		}

		/// <summary>
		/// Builds prefix + sign + direction + |value| + optional ":value2". The sign encodes both
		/// the sign of value and the relative flag: negative relative gives "~", negative gives
		/// "-", positive relative gives "+", and positive non-relative gives nothing. Example:
		/// EqualSpread, -5, relative, Down|Right gives "S~^&gt;5". StraightLine, 10, 20, not
		/// relative, no direction gives "SL10:20". value2 keeps its sign.
		/// </summary>
		private string GetWritebackValue(SpreadInstruction.SpreadingMethods method, double value, double value2, bool relative, SpreadInstruction.SpreadingDirections direction)
		{
			if (!SpreadingMethodHasAction(method))
				relative = false;

			string op = GetSpreadingMethodPrefix(method);

			// Append the + or ~ sign
			string modifier = value < 0 ? relative ? "~" : "-" : relative ? "+" : "";

			string directionStr = GetSpreadingDirectionPrefix(direction);

			string valStr = SpreadingMethodHasValue(method) ? Math.Abs(value).ToString(this.CurrentCulture) : "";
			string val2Str = SpreadingMethodHasValue2(method) ? ":" + value2.ToString(this.CurrentCulture) : "";

			return op + modifier + directionStr + valStr + val2Str;
		}

		/// <summary>
		/// Only strings that pass the letter pattern are tested further. A match on the locale
		/// pattern has the current culture's decimal separator swapped for the invariant one; for
		/// example, with a "," separator, "10,5" in the code becomes "10.5". A match only on the
		/// invariant pattern is returned unchanged.
		/// </summary>
		private bool IsSpreadingCode(string str, out string? spreadCode)
		{
			if (Regex.IsMatch(str, SpreadCodeLetterOnly, RegexOptions.IgnoreCase))
			{
				if (Regex.IsMatch(str, this.SpreadCodeRegexLocal, RegexOptions.IgnoreCase))
				{
					spreadCode = str.Replace(this.CurrentCulture.NumberFormat.NumberDecimalSeparator, CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator);
					return true;
				}
				else if (Regex.IsMatch(str, SpreadCodeRegex, RegexOptions.IgnoreCase))
				{
					// Sometimes TM1 users ignore the fact that the UK uses a dot for decimal, rather than a coma, and use the dot to delineate a second value.
					spreadCode = str;
					return true;
				}
			}

			spreadCode = null;
			return false;
		}

		/// <summary>
		/// Looks up the dimension's plain name from its unique name and scopes the reference to the
		/// connection's current cube.
		/// </summary>
		private DimensionReference CreateDimensionReference(Connection Conn, string dimUN)
		{
			var props = this.GetDimProps(Conn, dimUN);

			string dimName = props["DIMENSION_NAME"];

			return new DimensionReference(Conn.Cube!.Value, dimName);
		}

		/// <summary>
		/// The dimension name is looked up through the hierarchy's DIMENSION_UNIQUE_NAME, so both
		/// names come from the connection's schema properties.
		/// </summary>
		private HierarchyReference CreateHierarchyReference(Connection Conn, string hierUN)
		{
			var props = this.GetHierProps(Conn, hierUN);

			string dimName = this.GetDimProp(Conn, props["DIMENSION_UNIQUE_NAME"], "DIMENSION_NAME");
			string hierName = props["HIERARCHY_NAME"];

			return new HierarchyReference(Conn.Cube!.Value, dimName, hierName);
		}
	}
}
