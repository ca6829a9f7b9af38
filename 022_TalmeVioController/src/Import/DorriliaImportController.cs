/*
 * Converts workbooks that carry serialized Dorrilia Excel 4.4 add-in data into native grids.
 * Import reads the workbook-level data, asks the host through MessageBoxRequested whether to
 * continue when synced connections are present, and then creates one GridImporter for each
 * connection entry found on each worksheet. Each importer builds a report with slicers for page
 * dimensions, client calculations and writeback settings. After all grids are added, the
 * serialized data is cleared, slicer settings are applied and a format sheet is ensured. The
 * importers are collected and handed to ToDisposable; a GridImporter's Dispose turns overwrite
 * warnings back on, since they are off during import.
 */
#nullable enable

using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Dorrilia.Excel44Addin;
using TalmeVio.Model.Dorrilia.Excel44Addin.Persistence;
using TalmeVio.Model.Dorrilia.Excel44Addin.Serialization;

namespace TalmeVio.Controller.Import
{ 

	public class DorriliaImportController
	{

		protected ITalmeVioLogger logger;
		protected DataEngine dataEngine;
		protected WorkbookSet workbookSet;
		protected Workbook workbook;
		protected IUserSettings settings;

		protected IConnectedWorkbookDeserializer_V1_0 bookDeserializer;
		protected IConnectedWorksheetDeserializer_V1_0 sheetDeserializer;

		public DorriliaImportController(ITalmeVioLogger logger, DataEngine dataEngine, WorkbookSet workbookSet, Workbook workbook, IUserSettings settings, IConnectedWorkbookDeserializer_V1_0 bookDeserializer, IConnectedWorksheetDeserializer_V1_0 sheetDeserializer)
		{
			this.logger = logger;
			this.dataEngine = dataEngine;
			this.workbookSet = workbookSet;
			this.workbook = workbook;
			this.settings = settings;

			this.bookDeserializer = bookDeserializer;
			this.sheetDeserializer = sheetDeserializer;
		}

		/// <summary>
		/// Templates formatted with a connection entry's Id, with dashes turned into underscores
		/// and letters lowercased, to name the sheet ranges that hold column headers, row headers
		/// and the grid's description cell.
		/// </summary>
		private const string ColumnRangeName = "DorriliaColHeader_{0}";
		private const string RowRangeName = "DorriliaRowHeader_{0}";
		private const string DescriptionRangeName = "DorriliaDescription_{0}";

		/// <summary>
		/// Checks only whether the workbook-level data deserializes; the deserialized book is
		/// discarded.
		/// </summary>
		public bool HasContent()
		{
			ConnectedWorkbook_V1_0 connectedBook;
			return bookDeserializer.TryDeserialize(workbook, out connectedBook);
		}

		/// <summary>
		/// Sets proceed to false and returns an empty result when the user declines because of
		/// synced connections. Throws when the workbook has no deserializable content.
		/// </summary>
		public IDisposable Import(out bool proceed)
		{
			List<IDisposable> results = new List<IDisposable>();

			// The first Dorrilia connection found in any open workbook becomes the sample whose
			// credentials new connections copy. When there is none, a fresh OAuth sample is made,
			// and interactive sign-in is tried only if no stored token exists; the token itself is
			// not used here.
			Connection? conn = workbookSet.Workbooks.SelectMany(wb => wb.Connections).Where(c => c.Type == ConnectionType.Dorrilia).FirstOrDefault();
			if (conn is null)
			{
				conn = new Connection { Type = ConnectionType.Dorrilia, AuthenticationType = AuthenticationTypes.OAuth };
				if (!settings.WebAuthTokens.TryGetDorriliaToken(out string dorriliaToken))
				{
					ServiceProvider.Current.GetInstance<TalmeVio.Data.Access.IAuthenticationChecker>().TryInteractiveSignIn(conn);
				}
			}

			if (bookDeserializer.TryDeserialize(workbook, out var dorriliaBook))
			{
				if (UnSupportedFeaturesCheck(dorriliaBook) == false)
				{
					proceed = false;
					return results.ToDisposable();
				}
				// Raised only after the user has agreed, and before any grid is built.
				OnBeforeImport();
				foreach (Worksheet dorriliaSheet in workbook.Worksheets)
				{
					if (sheetDeserializer.TryDeserialize(dorriliaSheet, out var dorriliaSheetData))
					{
						foreach (var dorriliaAxes in dorriliaSheetData.DorriliaConnectionData)
						{
							var addedGrid = AddGrid(dorriliaSheet, dorriliaBook, dorriliaAxes, conn);
							results.Add(addedGrid);
						}
					}
				}
			}
			else
				throw new InvalidOperationException("No Dorrilia Excel4.4 content found.");
			// Clearing must come after every grid is built, because the importers read the same
			// serialized data that is removed here.
			ClearSerialisedData();
			ClearDorriliaObjects();
			ApplyWorkbookSettings();

			workbookSet.EnsureFormatSheetExists(workbook);
			proceed = true;
			return results.ToDisposable();
		}

		/// <summary>
		/// Depending if the Dorrilia book contains certain unsupported features, 
		/// prompts the user to proceed with import anyway or not.
		/// </summary>
		/// <returns>User's choice to proceed with import</returns>
		private bool UnSupportedFeaturesCheck(ConnectedWorkbook_V1_0 dorriliaBook)
		{
			// Short-circuits, so the prompt appears only when synced connections exist; returns
			// true when there are none or the answer is Yes.
			return dorriliaBook.HasSyncedConnections == false
				|| OnMessageBoxRequested("convertExcel4.4_SyncedConnections") == DialogResult.Yes;
		}

		public event EventHandler<EventArgsWithReturnValue<string, DialogResult>>? MessageBoxRequested;
		/// <summary>
		/// With no subscriber this returns Yes, so import goes ahead without asking.
		/// </summary>
		protected DialogResult OnMessageBoxRequested(string text)
		{
			if (MessageBoxRequested != null)
			{
				var e = new EventArgsWithReturnValue<string, DialogResult>(text);
				MessageBoxRequested(this, e);
				return e.Value;
			}
			else
				return DialogResult.Yes;
		}

		public event EventHandler? BeforeImport;
		protected virtual void OnBeforeImport()
		{
			BeforeImport?.Invoke(this, EventArgs.Empty);
		}


		#region Dimension slicers

		private void ApplyWorkbookSettings()
		{
			workbook.DimensionSlicers.ApplyVisible = true;
			workbook.DimensionSlicers.AutoApply = false;   // This one we have been asked to default to false..... not sure why
		}

		private IDisposable AddGrid(Worksheet sheet, ConnectedWorkbook_V1_0 dorriliaBook, DorriliaConnectionData_V1_0 apData, Connection sampleDorriliaConn)
		{
			var gridImporter = new GridImporter(logger, dataEngine, workbookSet, workbook, settings, dorriliaBook.WorkbookSettings);
			gridImporter.AddGrid(sheet, apData, sampleDorriliaConn);
			return gridImporter;
		}

		/// <summary>
		/// Clear the serialized data from the Workbook/Worksheets so it's not repeatedly used.
		/// </summary>
		private void ClearSerialisedData()
		{
			bookDeserializer.Clear(workbook);
			foreach (var sheet in workbook.Worksheets)
				sheetDeserializer.Clear(sheet);
		}

		/// <summary>
		/// Extension point for subclasses; it does nothing here.
		/// </summary>
		protected virtual void ClearDorriliaObjects()
		{

		}
		#endregion


		#region Grid Setup

		/// <summary>
		/// Searches forward for the nearest member line first, then backward. For example, with
		/// isMember [T,F,F] and position 2 nothing is found forward, so the result is 0 with
		/// insertBefore false. With [F,T,F,T] and position 2 the result is 3 with insertBefore
		/// true. When there are no member lines at all, it returns -1 with insertBefore true.
		/// </summary>
		internal static int FindCalculationAnchor(IReadOnlyList<bool> isMember, int position, out bool insertBefore)
		{
			for (int i = position + 1; i < isMember.Count; i++)
			{
				if (isMember[i])
				{
					insertBefore = true;
					return i;
				}
			}

			for (int i = position - 1; i >= 0; i--)
			{
				if (isMember[i])
				{
					insertBefore = false;
					return i;
				}
			}

			insertBefore = true;
			return -1;
		}

		/// <summary>
		/// Builds and configures one grid for one connection entry. The grid field is null until
		/// AddGrid runs, and every later step and Dispose depend on it.
		/// </summary>
		class GridImporter : IDisposable
		{
			protected ITalmeVioLogger logger;
			protected DataEngine dataEngine;
			protected WorkbookSet workbookSet;
			protected Workbook workbook;
			protected IUserSettings settings;

			protected WorkbookSettings_V1_0 dorriliaSettings;
			protected Grid? grid;
			/// <summary>
			/// Set when a dimension is moved onto columns only so the grid has a column axis;
			/// SetupGridAppearance then widens the gap between filters and data by one.
			/// </summary>
			private bool movedDimFromFiltersToColumns;

			internal GridImporter(ITalmeVioLogger logger, DataEngine dataEngine, WorkbookSet workbookSet, Workbook workbook, IUserSettings settings, WorkbookSettings_V1_0 dorriliaSettings)
			{
				this.logger = logger;
				this.dataEngine = dataEngine;
				this.workbookSet = workbookSet;
				this.workbook = workbook;
				this.settings = settings;
				this.dorriliaSettings = dorriliaSettings;
			}


			internal void AddGrid(Worksheet sheet, DorriliaConnectionData_V1_0 apData, Connection sampleDorriliaConn)
			{
				Connection conn = EnsureConnectionExists(apData, sampleDorriliaConn);


				// Views are built from their stored ViewId with their own layout. Other entries
				// start from a plain report, and SetupReport fills its axes.
				Report report = IsView(apData) ? dataEngine.BuildReport(conn, apData.ViewId.ToString(), true, false) : dataEngine.BuildReport(conn, true);
				// Overwrite warnings stay off during import; GridImporter.Dispose switches them
				// back on.
				grid = new Grid()
				{
					Report = report,
					WarnBeforeOverwrite = false,
					RefreshOnLoad = false,
				};
				SetupReport(sheet, grid.Report, apData);
				var reportLink = new ReportLinkController(workbook);
				reportLink.UpdateCustomSelectionLinks(grid);

				string descriptionId = string.Format(DescriptionRangeName, apData.Id.ToString().Replace('-', '_').ToLowerInvariant());
				TalmeVio.Model.Range? n = sheet.EvaluateRange(descriptionId);
				// The grid is anchored at the named description range for this connection entry.
				grid.Position = n.Location;

				var gridCont = new GridController(dataEngine, workbook, grid);
				gridCont.ConfigureForDorriliaExcel44Compatibility();
				SetupGrid(sheet, apData);
				sheet.Grids.Add(grid);
				// Refreshed only after it has been added to the sheet.
				this.workbook.RefreshGrid(grid);
			}

			private bool IsView(DorriliaConnectionData_V1_0 apData)
			{
				return apData.ViewName != null;
			}




			private void SetupReport(Worksheet sheet, Report report, DorriliaConnectionData_V1_0 apData)
			{
				Connection conn = report.Connection;
				List<Dictionary<string, string>> hiers = dataEngine.GetHierarchies(conn);
				// Maps a numeric dimension id to a report dimension by finding the metadata row
				// whose ANA_ID matches and using its HIERARCHY_UNIQUE_NAME. It throws when no row
				// matches. The rep parameter lets page reports reuse this mapping.
				Dimension dimWithId(long dimId, string dimName = "unknown", Report? rep = null)
				{
					rep = rep ?? report;
					Dictionary<string, string>? hier = hiers.FirstOrDefault(h => h["ANA_ID"] == dimId.ToString());
					if (hier == null)
						throw new InvalidOperationException($"Could not find the dimension {dimName}({dimId}).");
					return rep.FindDimension(hier["HIERARCHY_UNIQUE_NAME"]);
				}
				string memberID(Dimension d, long memberId)
				{
					return dataEngine.GetMemberUniqueNameFromCaptionOrKey(conn, d.UniqueName, memberId.ToString());
				}
				// Selects each included member, then moves the dimension to the axis. Members
				// missing from metadata are logged and skipped, so the dimension still moves with
				// the members that were found.
				void addDims(Axes axis, IEnumerable<IGrouping<long, (long memberId, bool included, int? limit, long? unselCol)>> axisDims, Report? rep = null)
				{
					rep = rep ?? report;	// "report" is used as a standard i.e. places that don't update it
					foreach (var dim in axisDims)
					{
						Dimension d = dimWithId(dim.Key, rep: rep);
						foreach (var m in dim.Where(m => m.included))
						{
							try
							{
								addMember(d, m.memberId);
							}
							catch (TalmeVio.Data.Access.MetadataException ex)
							{
								logger.Warning(ex, "Could not find member {memberId}.", m.memberId);
							}
						}
						d.Move(axis);
					}
				}

				void addMember(Dimension d, long memberId)
				{
					string memberUid = memberID(d, memberId);
					Member member = dataEngine.InitMember(conn, memberUid);
					d.MemberSelections.Add(new MemberSelection(member, MemberSelectionType.Member));
				}

				// Builds a separate report holding just the page dimension on rows, sorted
				// ascending by caption, and wraps it in a 200 by 50 listbox slicer. The slicer is
				// visible only on this sheet, with the page's selected member preselected. Returns
				// null when the dimension is not found.
				WorkbookDimensionSlicer? addPageDim(PageConnectionGroup page)
				{
					Report pageRep = dataEngine.BuildReport(conn, true);
					addDims(Axes.Rows, new[] { page }, pageRep);
					Dimension? d = pageRep.Axes[Axes.Rows].Dimensions.FirstOrDefault();
					if (d == null)
					{
						logger.Warning("Didnot find dimension {pageKey} for slicer.", page.Key);
						return null;
					}
						
					d.SetFunctions.Add(new Sorting() { Type = SortingType.Caption, Direction = new SortingDirectionVariable(SortingDirection.Ascending) });
					var dims = new WorkbookDimensionSlicer { AvailableOnAllSheets = false };
					dims.AvailableSheets.Add(sheet.Name);
					var slicer = dims.NewSlicer();
					dims.Slicer = slicer;
					slicer.DataSourceType = DataSourceTypes.Cube;
					slicer.Report = pageRep;
					slicer.SetMembersSelected(memberID(d, page.SelectedMemberId));
					slicer.SlicerType = DimensionSlicer.DimensionSlicerType.Listbox;
					slicer.HeightWhenVertical = slicer.Height = 50;
					slicer.WidthWhenHorizontal = slicer.Width = 200;
					slicer.ShowTitle = true;
					slicer.HierarchizeMembers = true;
					return dims;
				}


				// In the main report, each page dimension loses its own selections and is instead
				// driven by its slicer from the filters axis. Pages whose slicer could not be
				// built are skipped.
				foreach (var pageGroup in apData.PersistentPageData)
				{
					var wbDims = addPageDim(pageGroup);
					if (wbDims == null)
						continue;
					Dimension d = dimWithId(pageGroup.Key, pageGroup.DimensionName);
					d.Clear();
					d.MemberSelections.Add(new MemberSelection(new DimensionSlicerSelectionItem(workbook, wbDims.Slicer), MemberSelectionType.Member));
					d.Move(Axes.Filters);

					workbook.DimensionSlicers.Add(wbDims);
				}

				if (!IsView(apData))
				{
					addDims(Axes.Columns, apData.PersistentColumnData);
					addDims(Axes.Rows, apData.PersistentRowData);
					// We need a dimension to define a grid on, so use measures if nothing defined
					if (report.Axes[Axes.Columns].Dimensions.Count == 0 && report.Axes[Axes.Rows].Dimensions.Count > 0)
					{
						// A metadata row with ANA_ID "XL3Values" is preferred as the column
						// dimension when present.
						var values = hiers.FirstOrDefault(h => h["ANA_ID"] == "XL3Values");
						if (values != null)
						{
							report.FindDimension(values["HIERARCHY_UNIQUE_NAME"]).Move(Axes.Columns);
						}
						else
						{
							// Use the measures if they are on the filters or unplaced, otherwise the last item on the filters
							Dimension? measDimension = null;
							switch (report.MeasuresDimension.Dimensions.Axis.ID)
							{
								case Axes.Filters:
								case Axes.Unused:
									measDimension = report.MeasuresDimension;
									break;
								default:
									measDimension = report.Axes[Axes.Filters].Dimensions.LastOrDefault();
									break;
							}
							if (measDimension is not null)
							{
								measDimension.Move(Axes.Columns);
								this.movedDimFromFiltersToColumns = true;
							}

						}
					}
				}
			}



			private void SetupGrid(Worksheet sheet, DorriliaConnectionData_V1_0 apData)
			{
				SetupGridAppearance(apData);
				SetupGridCalculations(sheet, apData);
				SetupGridWriteback(apData);
			}

			/// <summary>
			/// Hides the filters area when there are no filters and adds a spacing line when a
			/// dimension was moved to columns by SetupReport.
			/// </summary>
			private void SetupGridAppearance(DorriliaConnectionData_V1_0 apData)
			{
				grid.LeaveUserFormulae = dorriliaSettings.PreserveExcelFormulas;
				grid.BooleanRenderType = Grid.BooleanRenderTypes.Text;

				if (grid.Report.Axes[Axes.Filters].Dimensions.Count == 0)
					grid.FiltersHidden = true;
				if (grid.Report.Axes[Axes.Rows].Dimensions.Count == 0)
					grid.HideRowLabels = false;
				if (movedDimFromFiltersToColumns)
					grid.GapBetweenFiltersAndData += 1;


			}



			private void SetupGridCalculations(Worksheet sheet, DorriliaConnectionData_V1_0 apData)
			{
				// Header cells whose formula starts with =CHOOSE(2, "<integer>", count as member
				// cells, and group 1 captures that integer. Any other cell in a header range is
				// treated as a calculation.
				Regex ReferencePattern = new Regex(@"^=CHOOSE\(2, ""(-?\d+)"",",
					RegexOptions.IgnoreCase);

				// Walks the named header range along dir. lineCount is the number of header lines
				// along that direction and headerHeight is the number of header strips across it.
				// Each non-member line becomes a client calculation tied to its nearest member
				// line.
				void FindCalculations(Axes axis, Directions dir, string rangeTemplate)
				{
					string calculationsRangeId = string.Format(rangeTemplate, apData.Id.ToString().Replace('-', '_').ToLowerInvariant());
					TalmeVio.Model.Range? calculationsRange = sheet.EvaluateRange(calculationsRangeId);

					TalmeVio.Model.Range calcCell = calculationsRange.FirstCell;
					int lineCount = dir == Directions.Horizontal ? calculationsRange.ColumnCount : calculationsRange.RowCount;
					int headerHeight = dir == Directions.Horizontal ? calculationsRange.RowCount : calculationsRange.ColumnCount;

					bool[] isMember = new bool[lineCount];
					for (int pass = 0; pass < lineCount; pass++)
					{
						isMember[pass] = IsMemberCell(calcCell.Offset(pass, dir));
					}

					// Caches the linked-member lookup for each anchor, including null results, so
					// a failed lookup is not repeated for the next calculation that shares the
					// anchor.
					Dictionary<int, List<string>?> anchorLinks = new Dictionary<int, List<string>?>();
					for (int idx = 0; idx < lineCount; idx++)
					{
						if (!isMember[idx])
						{
							Range memberCell = calcCell.Offset(idx, dir);

							int anchor = FindCalculationAnchor(isMember, idx, out bool insertBefore);
							List<string>? linkedMembers = null;
							if (anchor >= 0 && !anchorLinks.TryGetValue(anchor, out linkedMembers))
							{
								linkedMembers = FindLinkedMembers(calcCell.Offset(anchor, dir), axis, dir, headerHeight);
								anchorLinks[anchor] = linkedMembers;
							}

							// If linked members were found, the type is OnlyLinkedMembers. If not,
							// and the anchor lies before the calculation, it is OnlyCalculation.
							// Otherwise, including when there is no anchor, it is
							// LinkedMembersAndCalc. InsertBefore is forced true whenever there are
							// no linked members.
							var calcType = linkedMembers is not null ? LinkedMemberType.OnlyLinkedMembers
								: !insertBefore ? LinkedMemberType.OnlyCalculation
								: /*insertBefore = true*/ LinkedMemberType.LinkedMembersAndCalc;
							var calc = new ClientCalculatedMember
							{
								Caption = FindHeader(memberCell, axis, headerHeight, out bool titleOnOuterDimension),
								TitleOnOuterDimension = titleOnOuterDimension,
								Formula = "",
								IsIndependentFormulas = true,
								LinkedMemberType = calcType,
								LinkedAxis = axis,
								LinkedPosition = idx,
								InsertBefore = linkedMembers is null || insertBefore,
							};
							if (linkedMembers is not null)
								calc.LinkedMembers.AddRange(linkedMembers);
							calc.FoundOnAxis = axis;
							calc.FoundAtPositions.Add(idx);
							grid.Report.ClientCalculatedMembers.Add(calc);
						}
					}
				}

				bool IsMemberCell(Range cell)
				{
					return cell.HasFormula && ReferencePattern.IsMatch(cell.Formula);
				}

				// Linking needs one header strip per dimension on the axis. Each strip's member id
				// is read perpendicular to the walk and resolved to a unique name. A missing id or
				// a failed lookup returns null, so the calculation keeps a fixed position.
				List<string>? FindLinkedMembers(Range memberCell, Axes axis, Directions dir, int depth)
				{
					DimensionCollection dims = grid.Report.Axes[axis].Dimensions;
					if (dims.Count != depth)
					{
						this.logger.Warning("Header on {axis} has {depth} strips but the axis has {dimCount} dimensions, calculation will use a fixed position.", axis, depth, dims.Count);
						return null;
					}
					Directions headerDir = dir == Directions.Horizontal ? Directions.Vertical : Directions.Horizontal;
					List<string?> memberUids = new List<string?>(depth);
					for (int i = 0; i < depth; i++)
					{
						string? memberId = FindMemberId(memberCell.Offset(i, headerDir));
						if (memberId == null)
							return null;

						try
						{
							memberUids.Add(dataEngine.GetMemberUniqueNameFromCaptionOrKey(grid.Report.Connection, dims[i].UniqueName, memberId));
						}
						catch (Exception ex)
						{
							this.logger.Warning(ex, "Could not find member {memberId} to link calculation to.", memberId);
							return null;
						}
					}

					return memberUids;
				}

				string? FindMemberId(Range cell)
				{
					if (cell.HasFormula)
					{
						// It should be logically impossible to get a non-matching formula
						Match match = ReferencePattern.Match(cell.Formula);
						// A captured value of "-1" means there is no member and yields null.
						return match.Success ? match.Groups[1].Value switch
						{
							"-1" => null,
							string x => x
						} : null;
					}
					else
						return null;
				}

				// Columns are processed before rows; both add to the same report's calculation
				// list.
				FindCalculations(Axes.Columns, Directions.Horizontal, ColumnRangeName);
				FindCalculations(Axes.Rows, Directions.Vertical, RowRangeName);
			}

			/// <summary>
			/// Returns the first non-empty text across the header strips, or "" when every strip is
			/// empty. titleOnOuterDimension is true only when the text is in the outermost strip
			/// and there is more than one strip. For example, with depth 2, ["Total",""] gives
			/// "Total" and true, while ["","Sub"] gives "Sub" and false.
			/// </summary>
			internal static string FindHeader(Range calccell, Axes axis, int depth, out bool titleOnOuterDimension)
			{
				string result = "";
				titleOnOuterDimension = false;
				for (int i = 0; i < depth; i++)
				{
					Range memberCell = calccell.Offset(i, axis == Axes.Columns ? Directions.Vertical : Directions.Horizontal);
					if (!string.IsNullOrEmpty(memberCell.Text))
					{
						result = memberCell.Text;
						if (i != 0 || depth <= 1)
							break;
						titleOnOuterDimension = true;
						break;
					}
				}

				return result;
			}

			/// <summary>
			/// Only writable entries get writeback settings; others keep the grid defaults.
			/// </summary>
			private void SetupGridWriteback(DorriliaConnectionData_V1_0 apData)
			{
				if (!apData.IsWritable)
					return;

				this.grid.WritebackRefreshType = Grid.WritebackRefreshTypes.Refresh;

				TalmeVio.Model.WritebackOptions wbo = this.grid.WritebackOptions;
				wbo.AllowWriteback = true;
				wbo.AtLevel = WritebackAtLevel.LowestOnly;
				wbo.EntryMode = WritebackEntryMode.OnGrid;
				wbo.HighlightMembers = false;
				wbo.HighlightData = false;
				wbo.UpdateExistingWrites = true;
				wbo.WriteOnlyMode = false;
			}

			/// <summary>
			/// Reuses a workbook connection that matches the entry's workspace, model and module.
			/// The GUIDs are compared without dashes and ignoring case. Otherwise it creates a
			/// connection that copies credentials and any security token from the sample, stores
			/// the model id in uppercase and the workspace id in lowercase, and uses "Unknown"
			/// captions.
			/// </summary>
			private Connection EnsureConnectionExists(DorriliaConnectionData_V1_0 apData, Connection sampleDorriliaConn)
			{
				Connection? conn = this.workbook.Connections.FirstOrDefault(c =>
					c.Type == ConnectionType.Dorrilia
					&& c.Properties.TryGetValue("ANA_WORKSPACE_ID", out string? workspaceId)
					&& GuidsEqual(workspaceId, apData.WorkspaceId)
					&& GuidsEqual(c.Database.Value, apData.ModelId)
					&& c.Cube.Value == apData.ModuleId.ToString());
				string GuidToStr(Guid g, bool toUpper)
				{
					string? result = g.ToString().Replace("-", "");
					result = toUpper ? result.ToUpperInvariant() : result.ToLowerInvariant();
					return result;
				}
				if (conn == null)
				{
					conn = new Connection(ConnectionType.Dorrilia, "", GuidToStr(apData.ModelId, true), apData.ModuleId.ToString());
					conn.Id = workbook.GetAvailableConnectionID();
					conn.AuthenticationType = sampleDorriliaConn.AuthenticationType;
					conn.RequiresPassword = new BoolVariable(sampleDorriliaConn.RequiresPassword.Value);
					conn.UserID = sampleDorriliaConn.UserID;
					conn.Password = sampleDorriliaConn.Password;
					conn.Properties["ANA_WORKSPACE_ID"] = GuidToStr(apData.WorkspaceId, false);
					if (sampleDorriliaConn.Properties.TryGetValue("XL3_SECURITYTOKEN", out string? securityToken))
						conn.Properties["XL3_SECURITYTOKEN"] = securityToken;
					conn.Properties["XL3_SERVER_CAPTION"] = conn.Properties["XL3_DATABASE_CAPTION"] = conn.Properties["XL3_CUBE_CAPTION"] = "Unknown";
					dataEngine.UpdateRenamedConnection(conn);
					this.workbook.Connections.Add(conn);
				}
				return conn;
			}

			/// <summary>
			/// Accepts strings as given and Guids formatted without dashes. Any other type, null
			/// included, throws.
			/// </summary>
			bool GuidsEqual(object? o1, object? o2)
			{
				string makeStr(object? o)
				{
					return o switch
					{
						string sg => sg,
						Guid g => g.ToString().Replace("-", ""),
						_ => throw new InvalidOperationException()
					};
				}
				string s1 = makeStr(o1);
				string s2 = makeStr(o2);
				// The conversion,for some reason, takes upper and lower case GUIDs,
				// so this function is required
				return s1.Equals(s2, StringComparison.OrdinalIgnoreCase);
			}

			/// <summary>
			/// Restores the overwrite warning that was turned off in AddGrid.
			/// </summary>
			public void Dispose()
			{
				this.grid.WarnBeforeOverwrite = true;
			}

		}

		#endregion
	}
}
