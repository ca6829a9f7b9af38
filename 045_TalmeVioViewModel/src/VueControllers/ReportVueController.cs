/*
 * Serves as the report-editing back end for a browser front end: it registers URL-style handlers
 * that read or change the current report and answer with JSON. GetReportJson rebuilds the report
 * through the data engine and describes each axis's hierarchies, member sets and the provider's
 * capabilities. UpdateReport applies the same kind of JSON back onto the report model.
 * Hierarchy-level work goes to the shared HierarchyVueController and connection details to the
 * ConnectionVueController. Both are registered as child controllers. Tuple-array sets can be
 * turned into lists of named members and written out to, then rebound to, worksheet cells.
 */
using Newtonsoft.Json;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using TalmeVio.View;
using TalmeVio.View.Reports;
using TalmeVio.Controller;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ReportDefinition;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.VueControllers
{
	public abstract class ReportVueController : VueController
	{
		/// <summary>
		/// Builds the connection part of the report JSON; registered as a child controller in the
		/// constructor.
		/// </summary>
		private readonly ConnectionVueController _connections;
		/// <summary>
		/// Does the per-hierarchy JSON conversion in both directions and holds the current
		/// hierarchy selection.
		/// </summary>
		protected HierarchyVueController _hierarchy;
		/// <summary>
		/// Subclasses map the query of a /setselectedhierarchy request to a hierarchy; returning
		/// null leaves the current selection as it is.
		/// </summary>
		protected abstract HierarchyViewModel GetSelectedHierarchy(Dictionary<string, string> query);

		public ReportVueController(ApplicationContext ctx, IVueController ctrl, ReportEditorViewModelBase editor, ConnectionVueController connectionCtrl, HierarchyVueController hierarchyCtrl) : base(ctx, ctrl)
		{
			// The editor may be null, and then Report stays null; GetAvailableHierarchies handles
			// this by returning empty lists.
			Report = editor?.Report;
			Editor = editor;

			_connections = connectionCtrl;
			_hierarchy = hierarchyCtrl;
			Controllers.Add(_connections);
			Controllers.Add(_hierarchy);

			// Each handler maps a request path to a method and returns that method's string reply
			// to the caller.
			Handlers.Add("/getavailablehierarchies", (args) => GetAvailableHierarchies(args.parms));
			Handlers.Add("/setselectedhierarchy", (args) => SetSelectedHierarchy(args.parms));

			Handlers.Add("/clearalldrills", (args) => ClearDrills());

			Handlers.Add("/changereportconnection", (args) => ChangeReportConnection(args.parms));
			Handlers.Add("/switchcube", (args) => SwitchCube(args.parms));

			Handlers.Add("/outputaxistuples", (args) => OutputAxisTuples(args.parms));
		}

		public ReportViewModel Report { get; protected set; }
		public ReportEditorViewModelBase Editor { get; set; }
		private DataEngine DataEngine => dhl.DataEngine;

		private string GetAvailableHierarchies(Dictionary<string, string> query)
		{
			if (Report == null)
			{
				// Keeps the same lhs/rhs shape as a normal reply, so the front end always gets two
				// arrays.
				return JsonConvert.SerializeObject(new { lhs = new object[] { }, rhs = new object[] { } });
			}

			AvailableHierarchiesViewModel availableHierarchies = Report.Unused;
			// A measuregroup key that is present but empty keeps the previous selection, while a
			// missing key clears it to null.
			if (query.ContainsKey("measuregroup"))
			{
				string mgName = query["measuregroup"];
				if (!String.IsNullOrEmpty(mgName))
				{
					availableHierarchies.SelectedMeasureGroup = mgName;
				}
			}
			else
			{
				availableHierarchies.SelectedMeasureGroup = null;
			}

			List<object> chsItems = new List<object>();

			availableHierarchies.ForAllNodes(n => { }, null);
			// rhs becomes the hierarchy tree of unused objects, which the hierarchy controller
			// loads from the connection.
			_hierarchy.LoadChildren(availableHierarchies.Children, chsItems, Report.Connection);

			List<object> mgItems = new List<object>();
			// lhs lists the measure groups offered by the picker, each tagged with the
			// measure-group type and icon.
			foreach (OlapNodeViewModel child in availableHierarchies.MeasureGroupPicker.Items)
			{
				mgItems.Add(new { uniqueName = child.Name, caption = child.Caption, type = OlapObjectType.MeasureGroup.ToString(), imageType = OlapObjectImageType.MeasureGroup.ToString() }); 
			}

			var lhs_rhs = new { lhs = mgItems, rhs = chsItems };
			return JsonConvert.SerializeObject(lhs_rhs);
		}

		protected object GetReportJson(ReportEditorViewModelBase reportvm, Workbook book, Dictionary<string, string> displayProperties)
		{
			// Rebuilds first so that the axes, dimensions and member sets read below match the
			// report's current definition.
			DataEngine.RebuildReport(reportvm.Report.Report);
			Report report = reportvm.Report.Report;
			Connection conn = report.Connection;
		
			List<object> diminfo = new List<object>();

			foreach (Axis axis in report.Axes)
			{
				//Collect the dimension and measure locations for each axis
				List<object> dims = new List<object>();
				List<object> meas = new List<object>();

				new AxisViewModel(dhl, axis, report, false);

				//Output the dimension and measure info for this axis
				for (int i = 0; i < axis.Dimensions.Count; i++)
				{
					Dimension dim = axis.Dimensions[i];
					string displayProp = null;
					// Display properties are keyed by dimension unique name, and a dimension
					// without an entry passes null.
					if (displayProperties.ContainsKey(dim.UniqueName))
					{
						displayProp = displayProperties[dim.UniqueName];
					}
			
					object dimJson = null;
					try
					{
						dimJson = _hierarchy.GetHierarchyJson(dim, book, conn, displayProp);
					}
					catch (Exception exn)
					{
						// A hierarchy that fails to convert is reported and left out of dims, so
						// the other dimensions on the axis are still sent.
						_ctrl.ShowExceptionMessage(exn, nameof(HierarchyVueController.GetHierarchyJson));
					}
				
					if (dimJson != null)
					{
						dims.Add(dimJson);
					}
				}
				
				for (int i = 0; i < axis.MemberSets.Count; i++)
				{
					// Each member selection in every member set becomes one entry in sets,
					// whatever the set type.
					foreach (MemberSelection ms in axis.MemberSets[i].MemberSelections)
					{
						dynamic axisobj = new System.Dynamic.ExpandoObject();
						axisobj.caption = ms.Item.Caption;
						axisobj.uniqueName = ms.Item.UniqueName;
						axisobj.type = OlapObjectType.TupleArray;
						axisobj.imageType = OlapObjectImageType.NamedSet;
						
						axisobj.setType = ms.Item.GetType().Name; //E.g. NamedSet, TupleArrayStatic, TupleArrayDynamic etc.
					
						// Only tuple arrays whose tuples are held as a StringVariableArray2D get
						// the hierarchy and tuple lists, and they are marked TupleArrayStatic.
						// UpdateReport uses this mark to rebuild the set.
						if (ms.Item is TupleArray arr && arr.Tuples is StringVariableArray2D)
						{
							//We're dealing with a tuple array set that is defined via calculation hierarchies.
							//Output the definition as the hierarchies in use, and the tuples.
							axisobj.setType = "TupleArrayStatic";
                        
							var def = GetTupleArrayDef(axis.ID, arr);
							var hiers = def.HierarchyUniqueNames;
							var tups = def.TupleMembers;
						
							axisobj.hierarchies = hiers?.Select(h => ((dynamic)h).uniqueName);
							// Select is deferred, so the tuples are resolved against the data
							// engine only when the result is serialized.
							axisobj.tuples = tups?.Select(tup => tup.Select(mem => ((dynamic)mem).uniqueName));
						}

						meas.Add(axisobj);
					}
				}

				// opsExpression comes back through the out parameter and is sent as opexp together
				// with the hasops flag.
				bool hasOps = Report.Report.AxisHasOperations(axis.ID, out string opsExpression);

				var axisstuff = new
				{
					axis = axis.ID,
					dimensions = dims,
					sets = meas,
					nonempty = axis.NonEmpty,
					udsel = axis.UsingDimensionSelections,
					hasops = hasOps,
					opexp = opsExpression
				};

				diminfo.Add(axisstuff);
			}

			var qtypesDU = dhl.DataEngine.GetUsableQueryTypes(conn);

			return new
			{
				connection = _connections.GetConnectionInfoJson(conn, book != null ? _ctrl.GetBookGuid(book) : null, qtypesDU),
				axes = diminfo,
				canGenerateProp = DataEngine.GetProviderSupportsProp(report.Connection, "GENERATE"),
				axisSetCombinationReversible = report.Axes[Axes.Columns].SetCombinationMode == AxisSetCombinationModes.Cross,
				canSwitchCube = DatabaseCapabilities.Enabled(DataEngine, report.Connection, DatabaseCapabilities.Capabilities.Switch_Cube),
				canShowVariables = DataEngine.GetProviderSupportsProp(report.Connection, "VARIABLES") || report.Connection.Type == ConnectionType.GenericXmla,
				canShowViews = DataEngine.GetProviderSupportsProp(report.Connection, "VIEWS"),
				canShowDateSuppression = DatabaseCapabilities.Enabled(DataEngine, report.Connection, DatabaseCapabilities.Capabilities.DateSuppression),
				canUseOperations = DatabaseCapabilities.Enabled(DataEngine, report.Connection, DatabaseCapabilities.Capabilities.Operations),
				canAddSessionCalcsToMemberSets = _hierarchy.SessionCalcsSupportSets(report.Connection),
				restrictions = GetRestrictionsJson()
			};
		}

		/// <summary>
		/// Sent as restrictions. Subclasses override it to add limits, and the default sends null.
		/// </summary>
		protected virtual object GetRestrictionsJson()
		{
			return null;
		}

		/// <summary>
		/// Returns the set's hierarchies and its tuples as lists of member objects, each with
		/// uniqueName, caption, type and image type. Errors are reported and give back whatever was
		/// collected by then.
		/// </summary>
		protected (IEnumerable<object> HierarchyUniqueNames, IEnumerable<IEnumerable<object>> TupleMembers) GetTupleArrayDef(Axes ax, TupleArray tupArr)
		{
			List<object> hiers = new List<object>();
			IEnumerable<IEnumerable<object>> tuples = new List<IEnumerable<object>>();

			try
			{
				Connection conn = Report.Connection;
				string[] dims = DataEngine.GetSetDimensionality(conn, tupArr);
				// Is -1 when the measures hierarchy is not part of the set, and then no member is
				// tagged as a measure.
				int measDimIdx = Array.IndexOf(dims, Report.Report.MeasuresHierarchyUniqueName);

				string[,] mems = tupArr.Tuples.Value;

				// Rows and columns swap by axis: on COLUMNS the first index walks hierarchies and
				// the second walks tuples; on other axes it is the reverse. A null array gives
				// bounds 0..-1, so no tuples are produced.
				int dimLb = mems?.GetLowerBound(ax == Axes.Columns ? 0 : 1) ?? 0;
				// Example: a COLUMNS array of 2 hierarchies by 3 tuples gives dimLb 0, dimUb 1,
				// tupLb 0 and tupUb 2, so three tuples of two members each are produced.
				int dimUb = mems?.GetUpperBound(ax == Axes.Columns ? 0 : 1) ?? -1;
				int tupLb = mems?.GetLowerBound(ax == Axes.Columns ? 1 : 0) ?? 0;
				int tupUb = mems?.GetUpperBound(ax == Axes.Columns ? 1 : 0) ?? -1;

				(int, int) dfi(int dimIdx, int memIdx) => ax == Axes.Columns ? (dimIdx, memIdx) : (memIdx, dimIdx);

				foreach (string d in dims)
				{
					try
					{
						// A hierarchy whose caption lookup fails is reported and dropped from
						// hiers. The tuples below still index dims and are not affected.
						hiers.Add(new { uniqueName = d, caption = DataEngine.GetHierProp(conn, d, "HIERARCHY_CAPTION"), type = OlapObjectType.Hierarchy.ToString(), imageType = OlapObjectImageType.HierarchyUser.ToString() });
					}
					catch (Exception exn)
					{
						_ctrl.ShowExceptionMessage(exn, nameof(GetTupleArrayDef));
					}
				}

				// An iterator, so nothing below runs until the returned sequence is enumerated by
				// the caller.
				IEnumerable<IEnumerable<dynamic>> GetTuples()
				{
					for (int tupIdx = tupLb; tupIdx <= tupUb; tupIdx++)
					{
						IEnumerable<dynamic> GetTuple(int tupIdx)
						{
							for (int dimIdx = dimLb; dimIdx <= dimUb; dimIdx++)
							{
								// dims is zero-based while the array bounds may not be, so the
								// lower bound is subtracted.
								string dim = dims[dimIdx - dimLb];
								(int memIdx2, int tupIdx2) = dfi(dimIdx, tupIdx);
								string mem = mems[memIdx2, tupIdx2];

								string memUnam;
								string memCap;

								// An empty cell still takes its position in the tuple, with a null
								// name and caption, so the members stay in line with the
								// hierarchies.
								if (mem.IsNullOrEmpty())
								{
									// Error
									memCap = null;
									memUnam = null;
								}
								else
								{
									try
									{
										// The cell text may be a caption or a key. It is resolved
										// to a unique name, and then the name and caption are
										// taken from the member's properties.
										memUnam = DataEngine.GetMemberUniqueNameFromCaptionOrKey(conn, dim, mem);
										var memProps = DataEngine.GetMemberProps(conn, memUnam);

										memUnam = memProps["MEMBER_UNIQUE_NAME"];
										memCap = memProps["MEMBER_CAPTION"];
									}
									catch (Exception exn)
									{
										_ctrl.ShowExceptionMessage(exn, nameof(GetTuple));
										// Ends only this tuple, which then holds only the members
										// resolved before the failure.
										yield break;
									}
								}
								
								// The member in the measures hierarchy's position is tagged as a
								// measure, and the others as members.
								var tupleType = dimIdx - dimLb == measDimIdx ? OlapObjectType.Measure : OlapObjectType.Member;
								var tupleIcon = dimIdx - dimLb == measDimIdx ? OlapObjectImageType.Measure : OlapObjectImageType.Member;
								
								yield return new { uniqueName = memUnam, caption = memCap, type = tupleType, imageType = tupleIcon };
							}
						}

						IEnumerable<dynamic> tuple = null;
					
						try
						{
							tuple = GetTuple(tupIdx);
						}
						catch (Exception exn)
						{
							_ctrl.ShowExceptionMessage(exn, nameof(GetTuples));
						}

						if (tuple != null)
						{
							yield return tuple;
						}
					}
				}

				tuples = GetTuples();
			}
			catch (Exception exn)
			{
				_ctrl.ShowExceptionMessage(exn, nameof(GetTupleArrayDef));
			}

			return (hiers, tuples);
		}

		/// <summary>
		/// Applies the editor's JSON to the report model axis by axis, then refreshes the axis view
		/// models, the custom selection links and the selected hierarchy's member list. Empty JSON
		/// or a null report does nothing.
		/// </summary>
		protected void UpdateReport(Workbook book, string repjson, ReportEditorViewModelBase reportvm, ILinkedReport sourceobject)
		{
			Report report = reportvm.Report.Report;

			if (!String.IsNullOrEmpty(repjson) && report != null)
			{
				dynamic repstuff = JsonConvert.DeserializeObject(repjson);

				// A missing or false feedresults gives Standalone, and true gives Cross; both the
				// column and row axes get the same mode.
				AxisSetCombinationModes combinationMode = repstuff.repdef.feedresults != null && (bool)repstuff.repdef.feedresults ? AxisSetCombinationModes.Cross : AxisSetCombinationModes.Standalone;
				report.Axes[Axes.Columns].SetCombinationMode = report.Axes[Axes.Rows].SetCombinationMode = combinationMode;

				foreach (dynamic axis in repstuff.repdef.axes)
				{
					
					Axes axisid = (Axes)(int)axis.id;

					Axis ax1 = report.Axes[axisid];
					ax1.NonEmpty = (bool)axis.nonempty;

					// Only the first set in the JSON is looked at. An empty list clears all the
					// axis's member sets.
					if (axis.sets.Count > 0)
					{
						//Does the controller already have the required set?
						//Look for a match.
						NamedSetNode? node = null;
						// Searches the unused tree for a named set with the same unique name, and
						// passes a check that reports when a match has been found.
						reportvm.Report.Unused.ForAllNodes(n => { if (((OlapNodeViewModel)n).NodeBuilder is NamedSetNode ns && ns.UniqueName == (string)axis.sets[0].uniqueName) node = ns; }, () => node != null);

						if (node != null)
						{
							//Use it
							List<DragDropOlapNode> nodes = new List<DragDropOlapNode>() { new DragDropOlapNode(node) };

							// A matching named set is moved onto the axis as if it had been
							// dragged there.
							AxisViewModel.MoveObjects(new AxisViewModel.MoveObjectsEventArgs(new List<string>(), nodes, null, axisid, true), DataEngine, report);
						}
						else if (axis.sets[0].setType == "TupleArrayStatic")
						{
							dynamic setinfo = axis.sets[0];

							// The JSON holds the hierarchies as a list of unique names and the
							// tuples as one list of member names per tuple.
							string[] names = setinfo.hierarchies.ToObject<string[]>();
							string[][] mems = setinfo.tuples.ToObject<string[][]>();

							int tupDims = names.Length;
							int tupCnt = mems.Length;

							// Convert the tuples to a 2D array oriented for the axis
							(int, int) dfi(int dimIdx, int memIdx) => axisid == Axes.Columns ? (dimIdx, memIdx) : (memIdx, dimIdx);

							(int dimCnt, int memCnt) = dfi(tupDims, tupCnt);
							// Example: on ROWS with 2 hierarchies and 3 tuples this is a 3-by-2
							// array indexed [tuple, hierarchy], and on COLUMNS it is 2-by-3. This
							// is the layout GetTupleArrayDef reads.
							string[,] tups = new string[dimCnt, memCnt];
							for (int tupIdx = 0; tupIdx < tupCnt; tupIdx++)
							{
								for (int tupMemIdx = 0; tupMemIdx < tupDims; tupMemIdx++)
								{
									(int colIdx, int rowIdx) = dfi(tupMemIdx, tupIdx);
									tups[colIdx, rowIdx] = mems[tupIdx][tupMemIdx];
								}
							}

							Axis set = report.Axes[axisid];
							// The rebuilt tuple array replaces every existing member set on the
							// axis with one set holding a single selection.
							set.MemberSets.Clear();
							var nset = set.MemberSets;

							MemberSet ms = new MemberSet();
							var msel = ms.MemberSelections;

							
							TupleArray arr = new TupleArray
							{
								Caption = GetString(axisid.ToString()),
								Orientation = axisid,
								Dimensionality = new StringArrayVariable(names),
								Tuples = new StringVariableArray2D(tups)
							};

							msel.Add(new MemberSelection(arr));
							
							nset.Add(ms);
						}
					}
					else
					{
						report.Axes[axisid].MemberSets.Clear();
					}

					//dims is details of the dims that are on the axis
					//Add them 
					foreach (dynamic h in axis.dimensions)
					{
						Report r = report;
						// Unique names that do not match a dimension of the report are skipped.
						if (r.TryFindDimension((string)h.uniqueName, out Dimension dim))
						{
							dim.Move(axisid);
							_hierarchy.SetHierarchyFromJson(book, report.Connection, report, h, dim);
						}
					}

					// The unused axis has no entry to refresh, but every axis, unused included, is
					// still passed to OnAxisUpdated.
					if (axisid != Axes.Unused)
					{
						reportvm.Report.AxisVMs[axisid].SetDimensions(report.Axes[axisid].Dimensions);
					}
					reportvm.OnAxisUpdated(axisid);
				}

				// Update any custom selection links in the report
				if (book != null)
				{
					// Runs after all axes are applied, so the links see the final selections.
					ReportLinkController reportLinkController = new ReportLinkController(book);
					reportLinkController.UpdateCustomSelectionLinks(sourceobject);
				}
				reportvm.Report.SelectedHierarchy?.MemberSelections.SelectedMembers.Refresh();
			}
		}

		/// <summary>
		/// Hands the call to the hierarchy controller and returns its result unchanged.
		/// </summary>
		public List<MemberSelection> GetMemberSelectionsFromJson(Workbook book, Connection conn, Report report, dynamic memberSelections, Dimension h)
		{
			var res = _hierarchy.GetMemberSelectionsFromJson(book, conn, report, memberSelections, h);

			return res;
		}

		private string SetSelectedHierarchy(Dictionary<string, string> query)
		{
			HierarchyViewModel hierarchy = GetSelectedHierarchy(query);
			// A null hierarchy from the subclass leaves the selection as it is; the reply is "ok"
			// either way.
			if (hierarchy != null)
			{
				_hierarchy.SetHierarchy(hierarchy);
			}

			return JsonConvert.SerializeObject("ok");
		}

		public event EventHandler? DrillsCleared;

		private string ClearDrills()
		{
			Report.ClearDrills.Execute(null);
			// Raised after the report's command has run; the event arguments are null.
			DrillsCleared?.Invoke(this, null);

			return JsonConvert.SerializeObject("ok");
		}

		protected virtual string ChangeReportConnection(Dictionary<string, string> query)
		{
			Workbook book = _ctrl.GetWorkbook(query);

			// A missing newconnid key throws, and First throws when no connection in the workbook
			// has the parsed id.
			if (Int32.TryParse(query["newconnid"], out int connId))
			{
				var conn = book.Connections.First(c => c.Id == connId);

				// Setting the editor's connection is followed by a full report JSON reply built
				// with no display properties.
				Editor.Connection = new MultiDimensionalConnectionViewModel(dhl, conn);
				return JsonConvert.SerializeObject(GetReportJson(Editor, book, new Dictionary<string, string> { }));
			}
			else
			{
				// Sent as raw text, not as a JSON string like the other replies.
				return "Incorrect ID";
			}
		}

		protected virtual string SwitchCube(Dictionary<string, string> query)
		{
			Workbook book = _ctrl.GetWorkbook(query);

			// Runs the editor's cube-switch command, then replies with the refreshed report JSON
			// built with no display properties.
			Editor.SwitchCube.Execute(null);
						
			return JsonConvert.SerializeObject(GetReportJson(Editor, book, new Dictionary<string, string> { }));
		}

		/// <summary>
		/// Returns the item of the first selection in the first member set, or null when the axis
		/// has none.
		/// </summary>
		protected SelectionItem GetAxisSelectionItem(Axis axis) => axis.MemberSets.FirstOrDefault()?.MemberSelections?.FirstOrDefault()?.Item;
		
		/// <summary>
		/// Writes an axis's tuple array into the worksheet at the given address, hierarchy names
		/// first and then the tuples. It then rebinds the array to those cells, so its definition
		/// is read from the sheet from then on.
		/// </summary>
		protected string OutputAxisTuples(Dictionary<string, string> query)
		{
			//Get the axis, worksheet and address
			Axes axis = (Axes)Int32.Parse(query["axis"]);
			string ws = query["worksheet"];
			string address = query["address"];

			//Get the TupleArray definition
			Worksheet wksht = _ctrl.GetWorkbook(query).Worksheets[ws];
			Range fLoc = wksht.Cells[address];
			
			var tupParams = Report.Report.Axes[axis].MemberSets.FirstOrDefault()?.MemberSelections?.FirstOrDefault()?.Item;
			if (!(tupParams is TupleArray tupleParams))
			{
				// Axes whose first selection is not a tuple array are only logged, and the reply
				// is still "ok".
				Context.Logger.Warning("No TupleArray");
				return JsonConvert.SerializeObject("ok");
			}

			string[,] tups = tupleParams.Tuples.Value;
			string[,] feeds = tups;
			string[] dims = tupleParams.Dimensionality.Value;
			
			bool useCaptions = false;
			if (query.TryGetValue("useCaptions", out string captionsString))
			{
				// A useCaptions value that does not parse leaves the flag false, so unique names
				// are written.
				bool.TryParse(captionsString, out useCaptions);
			}

			if (useCaptions)
			{
				//Lookup the dimension captions and member captions - that'll be most user friendly
				dims = dims.Select(d =>
				{
					var cap = DataEngine.GetHierProp(Report.Connection, d, "HIERARCHY_CAPTION");
					// Falls back to the unique name when no caption is returned; member captions
					// below do the same.
					return cap ?? d;
				}).ToArray();

				int tupI = tups.GetLength(0);
				int tupJ = tups.GetLength(1);
				string[,] feeds2 = new string[tupI, tupJ];
				for (int i = 0; i < tupI; i++)
				{
					for (int j = 0; j < tupJ; j++)
					{
						string mem = tups[i, j];
						var cap = DataEngine.GetMemberProp(Report.Connection, mem, "MEMBER_CAPTION");
						
						feeds2[i, j] = cap ?? mem;
					}
				}
				feeds = feeds2;
			}

			int rws, cls;
			if (axis == Axes.Columns)
			{
				// Example: on COLUMNS with 2 hierarchies and 3 tuples, rws is 4 and cls is 2. The
				// names go down one column and the three tuples fill the next three columns.
				rws = 1 + tups.GetLength(1);
				cls = dims.Length;
			}
			else
			{
				rws = dims.Length;
				cls = 1 + tups.GetLength(0);
			}

			//Work out the theoretical range
			Range tRng = wksht.Cells[new Point(fLoc.Column, fLoc.Row), new Size(rws, cls)];

			//Does the range contain data already?
			if (wksht.EvaluateValue("CountA(" + tRng.GetAddress(true, true, true) + ")") is double counta && counta > 0)
			{
				//Does the user want to overwrite?
				if (!FormExtensions.MessageBox(GetString($"OverwriteText"), GetString("OverwriteGridCaption"), System.Windows.MessageBoxButton.OKCancel).GetValueOrDefault())
				{
					return JsonConvert.SerializeObject("ok");
				}
			}

			string[,] names;
			Range tRngD, rng;
			// Transpose if columns
			if (axis == Axes.Columns)
			{
				names = new string[dims.Length, 1];
				for (int i = 0; i < dims.Length; i++)
				{
					names[i, 0] = dims[i];
				}

				tRngD = wksht.Cells[new Point(fLoc.Column, fLoc.Row), new Size(1, dims.Length)];
				// Tuples start one column right of the names on COLUMNS, and on other axes one row
				// below them.
				rng = wksht.Cells[new Point(fLoc.Column + 1, fLoc.Row), new Size(rws - 1, dims.Length)];
			}
			else
			{
				names = new string[1, dims.Length];
				for (int i = 0; i < dims.Length; i++)
				{
					names[0, i] = dims[i];
				}

				tRngD = wksht.Cells[new Point(fLoc.Column, fLoc.Row), new Size(dims.Length, 1)];
				rng = wksht.Cells[new Point(fLoc.Column, fLoc.Row + 1), new Size(dims.Length, cls - 1)];
			}

			tRngD.Value = names;
			rng.Value = feeds;

			// From here the set's dimensionality and tuples are read from the worksheet ranges, so
			// editing those cells changes the set.
			tupleParams.Dimensionality = new StringRangeVariableArray(tRngD);
			tupleParams.Tuples = new StringRangeVariable2DArray(rng);

			// Refreshes the axis view model so it shows the rebound set.
			Report.AxisVMs[axis].UpdateChildren();

			return JsonConvert.SerializeObject("ok");
		}
	}
}
