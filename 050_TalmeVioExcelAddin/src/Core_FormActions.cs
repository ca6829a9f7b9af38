/*
 * Ribbon actions that open dialogs for the active workbook and write the results back into report
 * definitions, slicers or cells. Most methods take the same path: get the current workbook from
 * WorkbookSet, find the grid or table under the selection, and show a modal form. On confirmation
 * they change the report's axes or settings, call RefreshGrid or RefreshTable, and then call
 * RefreshRequiredReports. Tuple and set actions group the selection first by grid and then by
 * axis, so each grid is refreshed once after all of its axes are rewritten. Dashboard and designer
 * actions hand their work to ExcelDashboardHelper and ExcelDesignerHelper.
 */
namespace TalmeVio.Excel.Addin
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows.Forms;

	using TalmeVio.Collections;
	using TalmeVio.Controller;
	using TalmeVio.Data;
	using TalmeVio.Data.ReportDefinition;
	using TalmeVio.Excel.Controller;
	using TalmeVio.Excel.Model;
	using TalmeVio.Excel.Publication;
	using TalmeVio.Excel.UserInterface;
	using TalmeVio.Excel.UserInterface.Controls;
	using TalmeVio.Excel.UserInterface.Controls.Excel;
	using TalmeVio.Excel.UserInterface.Forms;
	using TalmeVio.Model;
	using TalmeVio.Resources;
	using TalmeVio.ViewModel;
	using TalmeVio.ViewModel.Forms;
	using Viewport = TalmeVio.Model.Viewport;

	using Range = TalmeVio.Excel.Model.Range;
	using Worksheet = TalmeVio.Excel.Model.Worksheet;
	using Workbook = TalmeVio.Excel.Model.Workbook;
	using Window = Microsoft.Office.Interop.Excel.Window;
	using Tuple = TalmeVio.Data.ReportDefinition.Tuple;
	using DimensionSlicerController = TalmeVio.Excel.Controller.DimensionSlicerController;
	using TupleArrayViewModel = TalmeVio.ViewModel.ReportDefinition.TupleArrayViewModel;
	using CubeCommentMember = TalmeVio.Model.CubeComments.CubeCommentMember;
	using CubeCommentMemberCollection = TalmeVio.Model.CubeComments.CubeCommentMemberCollection;

	// This has all the forms that open from the Excel addin.
	public partial class Core
	{
		#region Tuples and Named Sets

		/// <summary>
		/// Turns the selected tuples of each axis into a named set and makes it that axis's only
		/// member set. GetSelectedTuples yields grid, then axis, then tuples.
		/// </summary>
		internal void CreateNamedSet()
		{
			var bk = this.WorkbookSet.GetWorkbook();
			var sheet = this.WorkbookSet.ActiveSheet;

			var actions = this.GetSelectedTuples();

			foreach (var gridHasSelectedTuples in actions)
			{
				var grid = gridHasSelectedTuples.Key;
				foreach (var tuples in gridHasSelectedTuples.Value)
				{
					Axis axis = grid.Report.Axes[tuples.Key];
					// Each tuple becomes a sequence of member unique names, so a two-member row
					// tuple gives one sequence of two names.
					var tupArrAsStr = tuples.Value.Select(tup => tup.Select(mi => mi.UniqueName));
					var axisTypeStr = TextResources.GetString(tuples.Key == Axes.Columns ? "repColumns" : "repRows");
					var set = TalmeVio.ViewModel.ViewModels.MemberSelectionControlViewModel.CreateNamedSet(
						this.WorkbookSet.DataEngine,
						bk,
						grid.Report.Connection,
						tupArrAsStr,
						axisTypeStr);
					// A null set leaves this axis untouched and skips the grid's remaining axes,
					// but the grid is still refreshed below.
					if (set == null)
					{
						break;
					}

					// Clearing first means the axis is driven only by the new named set, not by
					// the set plus the old selections.
					axis.ClearMemberSelections();
					var mset = new MemberSet();
					mset.MemberSelections.Add(set);
					axis.MemberSets.Add(mset);
				}

				this.RefreshGrid(bk.ActiveWorksheet, grid);
			}

			// Runs once, after every affected grid has been refreshed.
			this.RefreshRequiredReports();
		}
		
		/// <summary>
		/// Opens a GroupMembersForm for each dimension that holds selected members. The keys are
		/// (axis, dimension index) pairs from GetSelectedMembers, and axes that do not use
		/// dimension selections are skipped.
		/// </summary>
		internal void CreateMemberGroup()
		{
			Workbook bk = this.WorkbookSet.GetWorkbook();
			Worksheet sheet = this.WorkbookSet.ActiveSheet;
			var actions = this.GetSelectedMembers();

			foreach (var gridHasSelectedTuples in actions)
			{
				var grid = gridHasSelectedTuples.Key;
				foreach (var tuples in gridHasSelectedTuples.Value)
				{
					var tup = tuples.Key;
					if (!grid.Report.Axes[tup.Item1].UsingDimensionSelections)
					{
						continue;
					}

					var dim = grid.Report.Axes[tup.Item1].Dimensions[tup.Item2];
					if (grid != null)
					{
						var selections = tuples.Value.Select(mem => mem.UniqueName);
						using (var frm = new GroupMembersForm(dim, grid.Report.Connection, this.WorkbookSet, selections))
						{
							if (frm.ShowDialog() == DialogResult.OK)
							{
								// On OK the dimension keeps only its last member selection, so
								// selections A, B, G are reduced to just G.
								var last = dim.MemberSelections.Last();
								dim.MemberSelections.Clear();
								dim.MemberSelections.Add(last);
							}
						}
					}
				}

				this.RefreshGrid(bk.ActiveWorksheet, grid);
			}

			this.RefreshRequiredReports();
		}

		/// <summary>
		/// Builds a tuple set from each axis's selected tuples, named through a text prompt, and
		/// installs it as the axis's only member set.
		/// </summary>
		internal void CreateTupleSet()
		{
			Workbook bk = this.WorkbookSet.GetWorkbook();
			Worksheet sheet = this.WorkbookSet.ActiveSheet;

			var actions = this.GetSelectedTuples();

			foreach (var gridHasSelectedTuples in actions)
			{
				var grid = gridHasSelectedTuples.Key;
				foreach (var tuples in gridHasSelectedTuples.Value)
				{
					string name = null;
					string uniqueName = null;
					var axisTypeStr = TextResources.GetString(tuples.Key == Axes.Columns ? "repColumns" : "repRows");
					using (PromptText frm = new PromptText(string.Format(TextResources.GetString("createSetEnterCaptionPrompt"), axisTypeStr)))
					{
						if (frm.ShowDialog() == DialogResult.OK)
						{
							name = frm.Result;
							// The unique name is the caption wrapped in brackets, so Top Sales
							// becomes [Top Sales].
							uniqueName = "[" + name + "]";
						}
					}

					// A cancelled or empty prompt leaves the axis as it is, and the loop moves on
					// to the next axis.
					if (!string.IsNullOrEmpty(name))
					{
						var tupSet = new TupleSet();
						tupSet.UniqueName = uniqueName;
						tupSet.Caption = name;
						// Dimensionality stores the unique names that MembersOnAxis returns for
						// this axis.
						tupSet.Dimensionality = grid.MembersOnAxis(tuples.Key).Select(mems => mems.UniqueName).ToArray();

						foreach (var tup in tuples.Value)
						{
							var tuple = new Tuple();
							foreach (MemberInfo memberInfo in tup)
							{
								// Each member is resolved again through the data engine against
								// the report's connection; the MemberInfo from the grid is not
								// reused.
								tuple.Selections.Add(this.WorkbookSet.DataEngine.InitMember(grid.Report.Connection, memberInfo.UniqueName));
							}

							tupSet.Add(tuple);
						}

						Axis axis = grid.Report.Axes[tuples.Key];
						axis.ClearMemberSelections();
						var mset = new MemberSet();
						mset.MemberSelections.Add(new MemberSelection(tupSet, MemberSelectionType.Member, 0));
						axis.MemberSets.Add(mset);
					}
				}

				this.RefreshGrid(bk.ActiveWorksheet, grid);
			}

			this.RefreshRequiredReports();
		}

		/// <summary>
		/// Edits the tuple array of the axis under the active cell, or creates one. A cell outside
		/// any axis falls back to the columns axis.
		/// </summary>
		internal void CreateTupleArray()
		{
			Workbook bk = this.WorkbookSet.GetWorkbook();
			Worksheet sheet = this.WorkbookSet.ActiveSheet;

			Range cell = this.WorkbookSet.ActiveCell;

			Grid grid = this.WorkbookSet.GetGrid(cell);
			if (grid == null)
			{
				return;
			}

			var axisType = this.GetGridAxisFromCell();
			if(axisType == Axes.Unused )
			{
				axisType = Axes.Columns;
			}

			Axis axis = grid.Report.Axes[axisType];
			bool? blnOk = false;
			// An axis the editor can already handle is edited in place. Otherwise a new TupleArray
			// is built and installed only if the dialog returns true.
			if (TupleArrayViewModel.CanEditAxis(axis))
			{
				blnOk = TalmeVio.ViewModel.Forms.FormExtensions.ShowDialog<ITupleArrayEditor>(f =>
				{
					f.SetContext(axis);
				});
			}
			else
			{
				TupleArray tupArr = new TupleArray();
				tupArr.Orientation = axisType;
				blnOk = ViewModel.Forms.FormExtensions.ShowDialog<ITupleArrayEditor>(f =>
				{
					f.SetContext(tupArr);
				});

				if (blnOk == true)
				{
					MemberSet mset = new MemberSet();
					mset.MemberSelections.Add(new MemberSelection(tupArr, MemberSelectionType.Member, 0));
					// The new array replaces every member set, and all dimensions move to the
					// unused axis, so the array alone defines this axis.
					axis.MemberSets.Clear();
					axis.MemberSets.Add(mset);

					axis.Dimensions.MoveAll(Axes.Unused);
				}
			}

			// ShowDialog returns a nullable bool. Only an explicit true refreshes, so a null or
			// false result leaves the sheet as it is.
			if (blnOk == true)
			{
				this.RefreshGrid(sheet, grid);
				this.RefreshRequiredReports();
			}
		}
		#endregion

		/// <summary>
		/// Resizeable OLE controls get BeforeSave before the form opens on the workbook. After OK
		/// each one calls UpdateShapeLocation, and then the whole workbook is refreshed.
		/// </summary>
		internal void BulkEditProperties()
		{
			var book = WorkbookSet.GetWorkbook();
			foreach (var resizeObj in book.GetOleObjects<IExcelResizeableControl>())
			{
				if(resizeObj != null)
				{
					resizeObj.BeforeSave();
				}
			}

			using (BulkEditProperties form = new BulkEditProperties(book))
			{
				if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					foreach (var resizeObj in book.GetOleObjects<IExcelResizeableControl>())
					{
						if (resizeObj != null)
						{
							resizeObj.UpdateShapeLocation();
						}
					}

					this.RefreshAll(true, true, true, true, false, false);
				}
			}
		}


		/// <summary>
		/// Passes the request to the registered IWebFormsAuthentication service, with false and
		/// null for its other arguments, and returns the string it gives back.
		/// </summary>
		private string HandleODataFormsAuthentication(string request)
		{
			var webFormsAuth = ServiceProvider.Current.GetInstance<IWebFormsAuthentication>();
			return webFormsAuth.CheckForFormsAuth(request, false, null);
		}

		#region Cube Comments

		/// <summary>
		/// Gathers the members behind the selected cell of the active grid and opens the cube
		/// comments dialog; UseVueUI picks which form is used. The grid is refreshed only when the
		/// dialog reports changed comments.
		/// </summary>
		internal void ShowGridComment()
		{
			Workbook bk = this.WorkbookSet.GetWorkbook();
			Range cell = this.WorkbookSet.SelectedRange;
			Grid grid = GetActiveGrid(cell);
			if (grid != null)
			{
				CubeCommentController cmtCtrl = new CubeCommentController(this.WorkbookSet.DataEngine, bk);
				var mems = cmtCtrl.GetCellMembers(grid, cell);
				Boolean blnChanged = false;
				ViewModel.Forms.FormExtensions.ShowDialog<ICubeComments, IVueCubeComments>(UseVueUI, f =>
				{
					f.SetContext(grid.Report.Connection, mems, grid.AllowComments , grid.ShowChildrenComments );
				}, f =>
				{
					// This second callback runs after the dialog closes and copies its change flag
					// into the local variable.
					blnChanged = f.CommentsChanged;
				});
				if (blnChanged)
				{
					this.RefreshGrid(cell.Worksheet, grid);
				}
			}
		}

		internal void ShowCubeCommentSearch()
		{
			Workbook bk = this.WorkbookSet.GetWorkbook();
			Range cell = this.WorkbookSet.SelectedRange;
			Grid grid = GetActiveGrid(cell);
			if (grid != null)
			{
				// Hierarchy names are collected in filter, column, row order, covering every
				// dimension on the report's three used axes.
				List<string> hiers = new List<string>();
				grid.Report.Axes[Axes.Filters].Dimensions.ForEach(dim => hiers.Add(dim.UniqueName));
				grid.Report.Axes[Axes.Columns].Dimensions.ForEach(dim => hiers.Add(dim.UniqueName));
				grid.Report.Axes[Axes.Rows].Dimensions.ForEach(dim => hiers.Add(dim.UniqueName));
				using (CubeCommentSearch frm = new CubeCommentSearch(this.WorkbookSet, bk, grid.Report.Connection, hiers))
				{
					frm.ShowDialog();
					// The grid is refreshed however the dialog was closed.
					this.RefreshGrid(cell.Worksheet, grid);
				}
			}
		}

		#endregion

		#region Dashboard

		/// <summary>
		/// LoadingDashboard is set for the whole rebuild and cleared in finally, so an exception
		/// cannot leave it set.
		/// </summary>
		void ReloadDashboard(Workbook book, Worksheet sh)
		{
			try
			{
				TalmeVio.ViewModel.ApplicationContext.LoadingDashboard = true;

				ExcelDashboardHelper.CreateDashboardSheet(this.LinkController, book, sh);
				ExcelDashboardHelper.SetCurrentSize(sh, Application.ActiveWindow);
			}
			finally
			{
				TalmeVio.ViewModel.ApplicationContext.LoadingDashboard = false;
			}
		}

		/// <summary>
		/// Inserts a dashboard sheet through the helper and then switches dashboard design mode on.
		/// </summary>
		internal void InsertDashboardSheet()
		{
			var bk = WorkbookSet.GetWorkbook();

			ExcelDashboardHelper.InsertDashboardSheet(LinkController);

			SetDashboardDesignMode(true);
		}

		void Dashboard_ActiveItemChanged(object sender, EventArgs e)
		{
			Menus.InvalidateDashboardRibbon();
		}

		internal void WindowResize(Microsoft.Office.Interop.Excel.Workbook Wb, Window Wn)
		{
			// Resize events raised while the workbook set is still adding this workbook are
			// ignored.
			if (this.WorkbookSet.IsCurrentlyAddingWorkbook(Wb))
				return;

			ExcelDashboardHelper.HandleWindowResize(Wn);
		}

		/// <summary>
		/// Lays the grid out on the active sheet, adds a scrollable viewport control for the
		/// viewport the helper returns, and returns the helper's range.
		/// </summary>
		Range SetupDashboardGrid(Grid oGrid, out Viewport viewport)
		{
			var bk = this.WorkbookSet.GetWorkbook();
			var sheet = (Excel.Model.Worksheet)bk.ActiveWorksheet;

			Range rng = ExcelDashboardHelper.SetupDashboardGrid(bk, sheet, oGrid, out viewport);

			this.AddScrollableViewportControl(bk, sheet, viewport);

			return rng;
		}
        #endregion
        #region Designer
        /// <summary>
        /// Opens the web authentication dialog in FormsSaml2 mode against a fixed server. When the
        /// dialog returns true, the captured SAML response is placed on the clipboard.
        /// </summary>
        internal void SapTest()
		{
			var samlResponse = "";
			Action<IWebAuthentication> action = f =>
			{
				f.AuthType = TalmeVio.Model.WebAuthenticationTypes.FormsSaml2;
				f.TalmeVioServer = "http://localhost/solrenix";
			};

			if (ViewModel.Forms.FormExtensions.ShowDialog<IWebAuthentication>(action, f =>
			{
				samlResponse = f.SamlResponse;
			}) == true)
			{
				// These are the WPF clipboard APIs, which must be called from an STA thread.
				System.Windows.Clipboard.Clear();
				System.Windows.Clipboard.SetText(samlResponse);
			}
		}

		/// <summary>
		/// Default drillable attribute paths are created only when the controller allows it and the
		/// report has none, so existing paths are kept. Configuration, refresh and the ribbon
		/// update run in either case.
		/// </summary>
		internal void SetupGridDrillableAttributePaths()
		{
			var bk = this.WorkbookSet.GetWorkbook();
			var grid = this.GetActiveGrid();
			if (grid == null)
			{
				return;
			}

			var gc = new GridController(this.WorkbookSet.DataEngine, bk, grid);
			if (gc.CanSetupDefaultDrillableAttributePaths() && grid.Report.DrillableAttributePaths.Count == 0)
			{
				gc.SetupDefaultDrillableAttributePaths();
			}

			gc.ConfigureForDrillableAttributePaths(true);

			bk.RefreshGrid(grid);
			this.RefreshRequiredReports(bk);

			this.Menus.UpdateRibbon(true);
		}

		/// <summary>
		/// Same flow as the grid version, applied to the table under the active cell.
		/// </summary>
		internal void SetupTableDrillableAttributePaths()
		{
			var bk = this.WorkbookSet.GetWorkbook();
			Range cell = this.WorkbookSet.ActiveCell;

			var table = this.GetActiveTable(cell);
			if (table == null)
			{
				return;
			}

			var tc = new TableController(this.WorkbookSet.DataEngine, table);
			if (tc.CanSetupDefaultDrillableAttributePaths() && table.Report.DrillableAttributePaths.Count == 0)
			{
				tc.SetupDefaultDrillableAttributePaths();
			}

			tc.ConfigureForDrillableAttributePaths(true);

			bk.RefreshTable(table);
			this.RefreshRequiredReports(bk);

			this.Menus.UpdateRibbon(true);
		}

		/// <summary>
		/// Maps designer ribbon option strings to ExcelDesignerHelper calls. Any string not listed
		/// throws NotImplementedException.
		/// </summary>
		internal void HandleDesignerRibbon(string strOption)
		{
			var bk = this.WorkbookSet.GetWorkbook();
			switch (strOption)
			{
				case "designexitdesignmode":
					// The workbook flag is cleared and the ribbon invalidated before the helper
					// leaves design mode.
					bk.IsDesignMode = false;
					this.Menus.InvalidateDesignerRibbon();
					ExcelDesignerHelper.ExitDesignMode(bk);
					break;
				case "designselectall":
					ExcelDesignerHelper.SelectAll(bk);
					break;
				case "designselectrange":
					ExcelDesignerHelper.SelectRange(bk);
					break;
				case "designclearselection":
					ExcelDesignerHelper.ClearSelection(bk);
					break;
				case "designselectslicers":
					ExcelDesignerHelper.SelectSlicers(bk);
					break;
				case "designselectsmcs":
					ExcelDesignerHelper.SelectSMCs(bk);
					break;
				case "designalignleft":
					ExcelDesignerHelper.AlignLeft(bk);
					break;
				case "designaligncenter":
					ExcelDesignerHelper.AlignCenter(bk);
					break;
				case "designalignright":
					ExcelDesignerHelper.AlignRight(bk);
					break;
				case "designaligntop":
					ExcelDesignerHelper.AlignTop(bk);
					break;
				case "designalignmiddle":
					ExcelDesignerHelper.AlignMiddle(bk);
					break;
				case "designalignbottom":
					ExcelDesignerHelper.AlignBottom(bk);
					break;
				case "designdistributehorizonal":
					ExcelDesignerHelper.DistributeHorizontal(bk);
					break;
				case "designdistributevertical":
					ExcelDesignerHelper.DistributeVertical(bk);
					break;
				case "designmatchwidth":
					ExcelDesignerHelper.MatchWidthMax(bk);
					break;
				case "designmatchminwidth":
					ExcelDesignerHelper.MatchWidthMin(bk);
					break;
				case "designmatchheight":
					ExcelDesignerHelper.MatchHeightMax(bk);
					break;
				case "designmatchminheight":
					ExcelDesignerHelper.MatchHeightMin(bk);
					break;
				default:
					throw new NotImplementedException();
			}
		}

		#endregion

		/// <summary>
		/// The ribbon parameter is compared with each aspect's GetHashCode as a decimal string, so
		/// an aspect whose hash is 4711 matches "4711". When nothing matches, nothing happens.
		/// </summary>
		internal void SwitchAspect(string strParm)
		{
			var bk = this.WorkbookSet.GetWorkbook();
			var aspect = bk.WorkbookAspects.FirstOrDefault(a => a.GetHashCode().ToString() == strParm);
			var allSlices = new List<DimensionSlicer>();
			if (aspect != null)
			{
				// The safe locale and hidden screen updating stay in place for the whole rewrite,
				// and both are disposed when the block exits.
				using (var safeLocale = ExcelSafeLocale.BeginSafeLocale())
				using (new ExcelHideUpdate(WorkbookSet.Application))
				{
					var ct = new DimensionSlicerController(this.WorkbookSet.DataEngine, bk);

					var changedslicers = new List<DimensionSlicer>();
					foreach (var param in aspect.Parameters)
					{
						var cp = bk.Parameters[param.Name] as CellParameter;
						if (cp != null && cp.RangeIsOK)
						{
							// Values are written cell by cell in range order, and cells beyond the
							// stored values keep their contents. With three cells and two values,
							// the third cell is unchanged.
							var ndx = 0;
							foreach (var rng in cp.Range)
							{
								if (param.Values.Length > ndx)
								{
									rng.Value = param.Values[ndx];
								}

								ndx++;
							}

							// Slicers that output into this parameter's range are added to
							// changedslicers without duplicates.
							foreach (var dim in ct.GetSlicersOutputtingAt(cp.Range))
							{
								if (!changedslicers.Contains(dim))
								{
									changedslicers.Add(dim);
								}
							}

							// changedslicers is not reset between parameters, so each call passes
							// every slicer gathered so far.
							allSlices.AddRange(ct.UpdateSlicers(changedslicers));
						}
					}

					// All updated slicers are applied in one call, after every parameter has been
					// written.
					this.UpdateChangedSlicers(bk, allSlices);
				}
			}
		}

		/// <summary>
		/// No setup callback is passed, so the dialog opens with no context.
		/// </summary>
		internal void ManageAspects()
		{
			TalmeVio.ViewModel.Forms.FormExtensions.ShowDialog<IWorkbookAspects>(null);
		}

		#region Formulas

		/// <summary>
		/// Resolves each hierarchy and member pair in the formula's slice to a member unique name,
		/// marks default members, and opens the comments dialog. If the formula cannot be parsed, a
		/// message is shown instead.
		/// </summary>
		internal void ShowFormulaCubeComment()
		{
			var bk = this.WorkbookSet.GetWorkbook();
			Range cell = this.WorkbookSet.ActiveCell;
			var formula = cell.Formula;

			bool blnChanged = false;
			Connection conn;
			Dictionary<IVariable<string>, IVariable<string>> slice;
			if (!GetFormulaSlice(cell, formula, out conn, out slice))
			{
				TalmeVio.Excel.UserInterface.MessageBox.Show(TextResources.GetString("commentFormulaInvalid"));
				return;
			}

			var mems = new CubeCommentMemberCollection();
			foreach (var item in slice)
			{
				var hier = this.WorkbookSet.DataEngine.FixHierarchyName(conn, item.Key.Value);

				var mem = "";
				// A member given by a cell reference is resolved first from a grid covering that
				// cell, then from the query client's formula members. Whatever is still unresolved
				// falls back to a caption-or-key lookup.
				if(item.Value is StringRangeVariable)
				{
					var rng = ((StringRangeVariable)item.Value).Range;
					var loc = rng.Location;
					var grid = rng.Worksheet.Grids.Where(g => g.Intersects(loc)).FirstOrDefault();
					MemberInfo mi = default(MemberInfo);
					if (grid != null && grid.GetMemberInfo(loc, out mi) && mi.MemberType == MemberInfo.MemberTypes.Member)
					{
						mem = mi.UniqueName;
					}
					else
					{
						var memstmp = "";
						if (bk.QueryClient.TryGetFormulaMember(rng.Worksheet.Name, loc, rng.Value, out memstmp))
						{
							mem = memstmp;
						}
					}
				}

				if (string.IsNullOrEmpty(mem))
				{
					mem = this.WorkbookSet.DataEngine.GetMemberUniqueNameFromCaptionOrKey(conn, hier, item.Value.Value);
				}

				var defMem = this.WorkbookSet.DataEngine.GetHierProp(conn, hier, "DEFAULT_MEMBER");
				// A plain string comparison with the hierarchy's DEFAULT_MEMBER property decides
				// the default flag.
				bool blnDefMem = defMem == mem;
				mems.Add(new CubeCommentMember(hier, mem, blnDefMem));
			}

			ViewModel.Forms.FormExtensions.ShowDialog<ICubeComments, IVueCubeComments>(UseVueUI, f =>
			{
				f.SetContext(conn, mems, true, false);
			}, (f) =>
			{
				blnChanged = f.CommentsChanged;
			});

			if (blnChanged)
			{
				// Assigning the formula back to itself re-enters it in Excel, which recalculates
				// the cell after comments change.
				cell.Formula = cell.Formula;
			}
		}
		#endregion

		/// <summary>
		/// Opens the subscription manager with no setup callback.
		/// </summary>
		internal void ManageAlerts()
		{
			ViewModel.Forms.FormExtensions.ShowDialog<IManageSubscriptions>(null);
		}
	}
}
