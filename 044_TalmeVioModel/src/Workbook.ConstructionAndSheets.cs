/*
 * Sets up a workbook and its sheet-level helpers. The constructor creates a new session ID and
 * passes it to the connection collection. It then creates every collection, refresh queue, option
 * set and permission. Child objects come from CreateChildObjects, and the worksheets it returns
 * are stored only after GridFormats is built from this workbook. The lookup helpers scan
 * Worksheets in order and return the first sheet holding the object, or null. The sheet helpers
 * reuse an existing sheet of the same name instead of adding a duplicate. The refresh queues are
 * plain lists and a hash set: each has a Count-based check and a Clear method, and callers drain
 * them after rendering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.OfflineCubeExport;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.ReportDefinition.Drillthrough;
using TalmeVio.Extensions;
using TalmeVio.Model.BusinessRules;
using TalmeVio.Model.CubeDefinition;
using TalmeVio.Model.ExternalSource;
using TalmeVio.Model.FlexReporting;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Scheduling;
using TalmeVio.Model.SqlArea;
using TalmeVio.Model.Widgets;
using TalmeVio.Reflection;
using TalmeVio.Model.Analysis;
using TalmeVio.Resources;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public abstract partial class Workbook : SerialisableObject, IDisposable, IWorkbook
	{
		/// <summary>
		/// Initialised at its declaration, so the list exists before the constructor body runs; the
		/// private setter means callers can add to it but not replace it.
		/// </summary>
		public List<WorkbookWarning> Warnings { get; private set; } = new List<WorkbookWarning>();

		/// <summary>
		/// Order matters here: the logger is resolved first, and SessionID is generated before
		/// Connections so it can be copied onto that collection. GridFormats is built only after
		/// CreateChildObjects has returned its out values. TM1 receives this workbook near the end,
		/// once the other collections exist.
		/// </summary>
		public Workbook(DataEngine oDataEngine, CultureInfo oCurrentCulture)
		{
			_logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();

			DataEngine = oDataEngine;
			CurrentCulture = oCurrentCulture;

			// A new workbook records the running assembly version as both its creator and its last
			// saver, while the publisher version is fixed at 6.0.
			VersionCreatedBy = VersionSavedBy = Assembly.GetVersion();
			VersionPublishedBy = new Version(6, 0);

			// Each instance gets a fresh GUID string; it also keys pivot database registration in
			// RegisterPivotDatabases.
			SessionID = Guid.NewGuid().ToString();

			Connections = new ConnectionCollection();
			RelationalConnections = new RelationalConnectionCollection();
			Connections.SessionID = SessionID; // ensure it is same as Workbook
			Connections.AutoUpdateSessionID = true;
			Databases = new CubeDefinition.DatabaseCollection();
			PivotDatabases = new TalmeVio.Data.PivotDefinition.DatabaseCollection();
			OfflineCubes = new TalmeVio.Data.OfflineCubeExport.CubeCollection();

			SessionCalculations = new SessionCalculationCollectionByConnection();

			InCellCharts = new InCellChartCollection();
			IgnoreMultiMembersForAvailableActions = false;
			SheetObjectsToRefresh = new List<IGuidObject>();
			SheetObjectsNamedRangesToRefresh = new List<IGuidObject>();
			ForceRefreshObjectGuids = new HashSet<Guid>();
			InCellChartsToRefresh = new List<InCellChart>();
			ViewportsToRefresh = new List<Viewport>();
			AnnotatedViewportsToRefresh = new List<AnnotatedViewport>();
			PagedViewportsToRefresh = new List<PagedViewport>();
			SmallMultiplesToRefresh = new List<SmallMultipleChart>();
			CommentFramesToRefresh = new List<CommentFrame>();
			DimensionSlicersToRefresh = new List<DimensionSlicer>();
			TreemapsToRefresh = new List<Treemap>();
			BusinessChartsToRefresh = new List<BusinessChart>();
			RepeatersToRefresh = new List<Repeater>();
			MapsToRefresh = new List<Map>();

			FormulaOptions = new FormulaOptions();
			PublicationOptions = new PublicationOptions();
			DataEntryOptions = new DataEntryOptions();

			FlexPaths = new FlexPathCollection();

			WorksheetCollection newWorksheets;
			ArgumentSnifferInfo newArgSniffInfo;

			// The worksheet collection and argument sniffer info come back as out values and are
			// assigned to their properties only further down, after GridFormats has been created.
			CreateChildObjects(out newWorksheets, out newArgSniffInfo);

			GridFormats = new GridFormats(this);

			ArgumentSniffer = newArgSniffInfo;
			ReportLinks = new ReportLinkCollection();
			FormulaBreakoutDefinitions = new Dictionary<Connection, BreakoutDefinition>();
			GridRefreshModes = new Dictionary<Grid, Grid.RefreshMode>();
			SmallMultipleRefreshModes = new Dictionary<SmallMultipleChart, SmallMultipleChart.RefreshMode>();

			// Default limit for grid refresh depth; the property is settable afterwards.
			MaxGridRefreshDepth = 5;
			Worksheets = newWorksheets;
			Permissions = new PermissionCollection<BookPermissions>();
			WritebackManager = new WritebackManager();
			WritebackOptions = new WritebackOptions();
			DesignMode = false;
			RangeSelectionsCheckFormulae = false;
			DimensionSlicersOutputTyped = true; // true by default

			// Applies the four publication defaults to the permission collection created just
			// above; other permissions keep whatever the new collection holds.
			SetDefaultPublicationPermissions(Permissions);

			PublicationDetails = new PublishDetailCollection();
			_customProperties = new SerialisableDictionary<string, string>("customproperties");
			ExternalSources = new ExternalSourceCollection();
			SQLAreas = new SqlAreaCollection();
			DependencyTree = new DependentItemCollection();
			WorkbookAspects = new WorkbookAspectCollection("workbookaspects");
			UserAspects = new WorkbookAspectCollection("useraspects");
			AnalysisSettingsCollection = new AnalysisSettingsCollection();
			BusinessRuleManager = new RuleManager();
			SchedulingRenderRanges = new SchedulingRenderRangeCollection();

			TM1 = new TM1Workbook(this);

			DefaultDrillthroughType = DrillThroughTypes.Standard;
		}

		/// <summary>
		/// Static so it can seed any permission collection. It allows shape-to-image conversion,
		/// refresh on driving cell change on the web and embedded images, and denies saving to
		/// PowerPoint.
		/// </summary>
		public static void SetDefaultPublicationPermissions(PermissionCollection<BookPermissions> permissions)
		{
			permissions.IsAllowed[BookPermissions.ConvertShapesToImagesOnPublish] = PermissionAllowed.Allowed;
			permissions.IsAllowed[BookPermissions.UseRefreshOnDrivingCellChangeOnWeb] = PermissionAllowed.Allowed;
			permissions.IsAllowed[BookPermissions.SaveToPowerPoint] = PermissionAllowed.Denied;
			permissions.IsAllowed[BookPermissions.UseEmbeddedImages] = PermissionAllowed.Allowed;
		}

		public event EventHandler AfterReadXml;

		/// <summary>
		/// The null-conditional call means nothing happens when no handler is attached.
		/// </summary>
		protected void OnAfterReadXml()
		{
			AfterReadXml?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler<EventArgs<(Worksheet, bool, int)>> AfterAutoFit;

		/// <summary>
		/// Packs the sheet, the columns-or-rows flag and the index into one tuple payload for the
		/// event args.
		/// </summary>
		internal void OnAfterAutoFit(Worksheet ws, bool isColumns, int index)
		{
			AfterAutoFit?.Invoke(this, new EventArgs<(Worksheet, bool, int)>((ws, isColumns, index)));
		}

		public virtual bool IsValid => true;

		public IVariable<string> WebDownloadFilename { get; set; }

		public ArgumentSnifferInfo ArgumentSniffer { get; private set; }

		public ReportLinkCollection ReportLinks { get; private set; }
		public ConnectionCollection Connections { get; private set; }   // xl.cubed connections
		public RelationalConnectionCollection RelationalConnections { get; private set; }	// database like sql/odbc/etc...

		/// <summary>
		/// Takes the larger of the two collections' candidate IDs so cube and relational
		/// connections draw from one number range. For example, candidates of 3 and 7 give 7.
		/// </summary>
		public int GetAvailableConnectionID()
		{
			return Math.Max(Connections.GetAvailableID(), RelationalConnections.GetAvailableID());
		}		
		public CubeDefinition.DatabaseCollection Databases { get; private set; }
		public TalmeVio.Data.PivotDefinition.DatabaseCollection PivotDatabases { get; private set; }
		public TalmeVio.Data.OfflineCubeExport.CubeCollection OfflineCubes { get; private set; }

		/// <summary>
		/// Registers each pivot database with the data engine under this workbook's SessionID;
		/// virtual so subclasses can change registration.
		/// </summary>
		public virtual void RegisterPivotDatabases()
		{
			foreach (var database in PivotDatabases)
			{
				DataEngine.RegisterDatabase(database, SessionID);
			}
		}

		// Returns _all_ the connections, which should be associated with this database.
		public IEnumerable<Connection> FindConnectionsForDatabase(TalmeVio.Data.PivotDefinition.Database db)
		{
			// A connection matches only if its Type equals the database type and it has an
			// XL3_DB_GUID property whose value parses to db.Guid. Connections without the property
			// are skipped by short-circuiting. Guid.Parse throws on a malformed value, and because
			// Where is lazy that happens when the result is enumerated.
			return Connections.Where(c =>
			{
				return (c.Type == db.Type)
					&& (((IDictionary<string, string>)c.Properties).TryGetValue("XL3_DB_GUID", out var strGuid))
					&& (Guid.Parse(strGuid) == db.Guid);
			});
		}


		// Refresh a database
		public void RefreshPivotDatabase(TalmeVio.Data.PivotDefinition.Database db, bool CalledFromDrivingRange)
		{
			// A direct call always refreshes. A call from a driving range refreshes only when the
			// database opts in through RefreshOnDrivingCellChange.
			if (CalledFromDrivingRange == false || db.RefreshOnDrivingCellChange)
			{
				// The ID sequence is lazy; it is evaluated inside RefreshConnectionObjects.
				var aIDs = FindConnectionsForDatabase(db).Select(c => c.Id);
				RefreshConnectionObjects(aIDs);
			}
		}

		public CultureInfo CurrentCulture { get; private set; }

		private int _langID = -1;   // not initialised, will calc lazily
		public int LangID
		{
			get
			{
				// -1 is the "not computed" sentinel, so the best match for CurrentCulture is
				// looked up once and cached. Setting -1 through the setter forces a recompute on
				// the next read.
				if (_langID == -1)
				{
					_langID = TextResources.GetBestMatch(CurrentCulture);
				}
				return _langID;
			}
			set
			{
				_langID = value;
			}
		}

		public virtual void LocaleChanged()
		{
			// Clearing the culture's cached data and resetting the sentinel makes the next LangID
			// read recompute from the current settings.
			CurrentCulture.ClearCachedData();
			_langID = -1;
		}

		public IDataSourcedObject GetDataSourcedObject(Report report)
		{
			// Returns the first linked report wrapping this report. The "as" cast yields null both
			// when none matches and when the match is not an IDataSourcedObject.
			return LinkedReports.FirstOrDefault(rep => rep.Report == report) as IDataSourcedObject;
		}

		public FormulaOptions FormulaOptions { get; private set; }
		public PublicationOptions PublicationOptions { get; private set; }
		public DataEntryOptions DataEntryOptions { get; private set; }
		public PublishDetailCollection PublicationDetails { get; private set; }

		public GridFormats GridFormats { get; private set; }

		public PermissionCollection<BookPermissions> Permissions { get; private set; }

		public virtual void PermissionsUpdated()
		{
		}

		public bool DesignMode { get; set; }
		public bool? AllowFormatToOverride { get; set; }

		/// <summary>
		/// Compared case-insensitively in GetUserFriendlySheetName, so "History" is caught too.
		/// </summary>
		private string[] _illegalSheetNames = { "", "history" };   // illegal sheet names (add any special ones here)
		public virtual List<global::System.Drawing.Color> GetStandardColours()
		{
			return new List<global::System.Drawing.Color>();
		}

		public virtual void UpdateFormats()
		{
			// Outside a suspension this always runs. Inside one, only the first call does the
			// work, and later calls are skipped until EndUpdateFormatsSuspension resets the flag.
			// Business rules refresh in the same branch, so they are skipped together with
			// formats.
			if (!InUpdateFormatsSuspension || !updatedFormatsDuringSuspension)
			{
				using (_logger.DebugTimer("Updating grid formats"))
				{
					GridFormats.UpdateFormats(GetFormatSheet());
					if (InUpdateFormatsSuspension)
						updatedFormatsDuringSuspension = true;
					BusinessRuleManager.UpdateRules(GetBusinessRuleSheet());
				}
			}
		}

		public bool InUpdateFormatsSuspension { get; private set; } = false;
		/// <summary>
		/// Calling this again while already suspended does not reset the flag, so formats updated
		/// earlier in the suspension stay counted.
		/// </summary>
		[Obsolete]
		internal void BeginUpdateFormatsSuspension()
		{
			if (!InUpdateFormatsSuspension)
			{
				InUpdateFormatsSuspension = true;
				updatedFormatsDuringSuspension = false;
			}
		}
		/// <summary>
		/// Ends the suspension outright with no nesting count, so one End cancels any number of
		/// Begin calls.
		/// </summary>
		internal void EndUpdateFormatsSuspension()
		{
			InUpdateFormatsSuspension = false;
			updatedFormatsDuringSuspension = false;
		}
		/// <summary>
		/// Base workbook reports zero calculated cells; overrides supply real counts.
		/// </summary>
		public virtual int GetCalculatedCellCount()
		{
			return 0;
		}

		public virtual IEnumerable<(string WorksheetName, string CellReference)> GetVolatileFunctionCells()
		{
			return Enumerable.Empty<(string WorksheetName, string CellReference)>();
		}

		public virtual IEnumerable<(string WorksheetName, string CellReference, string FunctionName)>
			GetUnsupportedFunctionCells()
		{
			return Enumerable.Empty<(string WorksheetName, string CellReference, string FunctionName)>();
		}
		public bool RangeSelectionsCheckFormulae { get; set; }


		public int MaxGridRefreshDepth { get; set; }

		public bool IgnoreMultiMembersForAvailableActions { get; set; }

		public bool GridOvertypingCreatesAlias { get; set; }

		public bool DimensionSlicersOutputTyped { get; set; }

		public ParameterCollection Parameters { get; protected set; }
		public ParameterCollection AppliedParameters { get; protected set; }

		[SerialisationHelper("sheets", "Worksheets in workbook", false, null)]
		public WorksheetCollection Worksheets { get; protected set; }
		public InCellChartCollection InCellCharts { get; private set; }

		/// <summary>
		/// Yields workbook-level names first, then each sheet's names in sheet order. The sequence
		/// is lazy and reflects the collections at enumeration time.
		/// </summary>
		public virtual IEnumerable<IName> GetAllNames()
		{
			var wbNames = Names.Select(name => name);
			var wsNames = Worksheets.SelectMany(ws => ws.Names, (ws, name) => name);
			return wbNames.Concat(wsNames);
		}

		public SessionCalculationCollectionByConnection SessionCalculations { get; set; }
		public Dictionary<Connection, BreakoutDefinition> FormulaBreakoutDefinitions { get; private set; }
		public Dictionary<Grid, Grid.RefreshMode> GridRefreshModes { get; private set; }

		public Dictionary<SmallMultipleChart, SmallMultipleChart.RefreshMode> SmallMultipleRefreshModes { get; private set; }

		public virtual bool HighlightLeafMembers => WritebackOptions.HighlightMembers;
		public virtual bool HighlightLeafData => WritebackOptions.HighlightData;
		public virtual bool CheckLeafMembers => HighlightLeafMembers;

		/// <summary>
		/// Leaf data is checked only when writeback is limited to the lowest level; member checking
		/// simply follows the highlight setting.
		/// </summary>
		public virtual bool CheckLeafData => WritebackOptions.AtLevel == WritebackAtLevel.LowestOnly;

		public WritebackManager WritebackManager { get; private set; }
		public WritebackOptions WritebackOptions { get; private set; }

		// Returns the first sheet where this Grid is.
		public Worksheet GetSheetForGrid(Grid grid)
		{
			return Worksheets.FirstOrDefault(ws => ws.Grids.Contains(grid));
		}

		public Worksheet GetSheetForTable(Table tbl)
		{
			return Worksheets.FirstOrDefault(ws => ws.Tables.Contains(tbl));
		}

		public Worksheet GetSheetForMap(Map map)
		{
			return Worksheets.FirstOrDefault(ws => ws.Maps.Contains(map));
		}

		public Worksheet GetSheetForSmallMultipleChart(SmallMultipleChart smc)
		{
			return Worksheets.FirstOrDefault(ws => ws.SmallMultipleCharts.Contains(smc));
		}

		public Worksheet GetSheetForDimensionSlicerList(DimensionSlicerList list)
		{
			return Worksheets.FirstOrDefault(ws => ws.DimensionSlicerLists.Contains(list));
		}

		/// <summary>
		/// By default only the sheet's own slicers are searched; passing false widens the search to
		/// AllDimensionSlicers.
		/// </summary>
		public Worksheet GetSheetForSlicer(DimensionSlicer slicer, bool onlySheetSlicers = true)
		{
			return onlySheetSlicers
				? Worksheets.FirstOrDefault(ws => ws.DimensionSlicers.Contains(slicer))
				: Worksheets.FirstOrDefault(ws => ws.AllDimensionSlicers.Contains(slicer));
		}

		public Worksheet GetSheetForTreemap(Treemap treemap)
		{
			return Worksheets.FirstOrDefault(ws => ws.Treemaps.Contains(treemap));
		}

		public Worksheet GetSheetForCommentFrame(CommentFrame frame)
		{
			return Worksheets.FirstOrDefault(ws => ws.CommentFrames.Contains(frame));
		}

		/// <summary>
		/// For each sheet, direct viewports are checked first and then those nested in its paged
		/// viewports. A viewport inside a paged viewport therefore resolves to the sheet holding
		/// that paged viewport; null if none contains it.
		/// </summary>
		public Worksheet GetSheetForViewport(Viewport viewport)
		{
			foreach (var ws in Worksheets)
			{
				if (ws.Viewports.Contains(viewport))
				{
					return ws;
				}
				foreach (var pg in ws.PagedViewports)
				{
					if (pg.Viewports.Contains(viewport))
					{
						return ws;
					}
				}
			}
			return null;
		}

		public Worksheet GetSheetForPagedViewport(PagedViewport pv)
		{
			return Worksheets.FirstOrDefault(ws => ws.PagedViewports.Contains(pv));
		}

		public Worksheet GetSheetForPager(Pager pager)
		{
			return Worksheets.FirstOrDefault(ws => ws.Pagers.Contains(pager));
		}

		public Worksheet GetSheetForRepeater(Repeater rep)
		{
			return Worksheets.FirstOrDefault(ws => ws.Repeaters.Contains(rep));
		}


		public Worksheet CreateFormatSheet()
		{
			// CreateSheet returns an existing sheet of that name, so repeated calls do not add
			// duplicates.
			return CreateSheet(DorriliaFormatSheetName);
		}

		public Worksheet CreateBusinessRuleSheet()
		{
			return CreateSheet(DorriliaBusinessRuleSheetName);
		}

		public Worksheet CreateSlicerOutputSheet()
		{
			return CreateHiddenSheet(SlicerOutputSheetName);
		}

		public Worksheet GetWorkAreaSheet()
		{
			// The work area sheet is reused, so both the cell values and the cell grid are cleared
			// on every call and nothing carries over between uses.
			var wsHidden = CreateHiddenSheet(TalmeVioWorkAreaSheet);

			wsHidden.Cells.Clear();
			wsHidden.CellGrid.Clear();

			return wsHidden;
		}

		public Worksheet CreateHiddenSheet(string sheetName = TalmeVioXMLSheet)
		{
			// Get hold of the active sheet
			var sActiveSheetName = (ActiveWorksheet == null) ? null : ActiveWorksheet.Name;

			// Set the visibility
			var wsHidden = CreateSheet(sheetName);
			// Only writes Visible when it differs, leaving an already very hidden sheet untouched.
			if (wsHidden.Visible != Worksheet.Visibility.VeryHidden)
			{
				wsHidden.Visible = Worksheet.Visibility.VeryHidden;
			}

			// Restore the active sheet
			if (sActiveSheetName != null && ActiveWorksheet.Name != sActiveSheetName)
			{
				// Restores by name lookup; when there was no active sheet at the start, nothing is
				// restored.
				ActiveWorksheet = Worksheets[sActiveSheetName];
			}

			return wsHidden;
		}

		public Worksheet CreateSheet()
		{
			// Finds the lowest free "SheetN" starting at 1, so gaps are filled. With only Sheet2
			// present the result is Sheet1; with Sheet1 and Sheet2 it is Sheet3.
			var nIdx = 1;
			while (Worksheets["Sheet" + nIdx] != null) nIdx++;
			return CreateSheet("Sheet" + nIdx);
		}

		public Worksheet CreateSheet(string Name)
		{
			// Matches the name with ordinal equality; only an absent name adds a new sheet.
			var result = Worksheets.FirstOrDefault(ws => ws.Name == Name);

			if (null == result)
			{
				result = Worksheets.Add(Name);
			}

			return result;
		}

		// Those characters are not allowed in the sheet name.
		private char[] _illegalSheetCharacters = { '/', '\\', '?', ':', '[', ']', '*', '\'', '!' };

		public string GetUserFriendlySheetName(string strName)
		{
			// A reserved name is just prefixed with an underscore and skips truncation and
			// character replacement. For example, "history" becomes "_history", while "Q1/Q2"
			// becomes "Q1_Q2". Other names are cut to _sheetNameMaximumLength before each illegal
			// character is replaced one for one, so the length is preserved. A null name throws
			// before the try block is reached.
			var strResult = "";
			if (_illegalSheetNames.Contains(strName, StringComparer.OrdinalIgnoreCase)) // check for legal names
			{
				strName = "_" + strName;
			}
			else  // only do replacements if it was legal to start with
			{
				if (strName.Length > _sheetNameMaximumLength)
				{
					strName = strName.Substring(0, _sheetNameMaximumLength);
				}
				char[] chars = new char[strName.Length];
				int i = 0;
				foreach (var ch in strName)
				{
					if (_illegalSheetCharacters.Contains(ch))
					{
						chars[i] = '_';
					}
					else
					{
						chars[i] = ch;
					}
					i++;
				}
				strName = new string(chars);
			}

			try
			{
				// See if we've already got a sheet by this name, if so set a unique one
				strResult = strName.GetNextUniqueOrdinal(_sheetNameMaximumLength, s => (Worksheets[s] == null));
			}
			catch (Exception)
			{
			}

			return strResult;
		}

		public Range GetRangeWhileCalculating(string sheetName, string address)
		{
			// Delegates directly to GetRangeWhileLoading, so calculation-time lookups use the same
			// resolution path as loading.
			return GetRangeWhileLoading(sheetName, address);
		}

		public bool TryGetQueryTable(string sheetName, string queryTableName, out QueryTable queryTable)
		{
			// Both the sheet and the query table name are compared case-insensitively under the
			// invariant culture. The first match across all sheets wins; otherwise the out value
			// is null and the result is false.
			foreach (var wsheet in Worksheets)
			{
				if (string.Equals(wsheet.Name, sheetName, StringComparison.InvariantCultureIgnoreCase))
				{
					foreach (var qt in wsheet.QueryTables)
					{
						if (string.Equals(qt.Name, queryTableName, StringComparison.InvariantCultureIgnoreCase))
						{
							queryTable = qt;
							return true;
						}
					}
				}
			}
			queryTable = null;
			return false;
		}

		public List<InCellChart> InCellChartsToRefresh { get; private set; }
		public List<Viewport> ViewportsToRefresh { get; private set; }
		public List<AnnotatedViewport> AnnotatedViewportsToRefresh { get; private set; }

		public List<PagedViewport> PagedViewportsToRefresh { get; private set; }

		public virtual bool HasTalmeVioContent
		{
			get
			{
				// Content counts as present if any TalmeVio objects exist or if either the current
				// or the V5 default XML sheet is in the workbook.
				if (HasTalmeVioObjects)
				{
					return true;
				}

				// Look for a default TalmeVio Sheet
				if (Worksheets[TalmeVioXMLSheet] != null || Worksheets[TalmeVioXMLSheetV5] != null)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// The checks short-circuit in order, so the cheaper collection counts are tested before
		/// the per-sheet scans.
		/// </summary>
		protected bool HasTalmeVioObjects =>
			Connections.Count > 0
			|| RelationalConnections.Count > 0
			|| Parameters.Count > 0
			|| AllDimensionSlicers.Any()
			|| Worksheets.SelectMany(ws => ws.EmbeddedObjects).Any()
			|| Worksheets.SelectMany(ws => ws.FloatingObjects).Any()
			|| Worksheets.Any(ws => ws.IsDashboard)
			|| PublicationOptions.PowerPointSlides.Any()
			|| Worksheets.SelectMany(ws => ws.WidgetContainers).Any();

		protected virtual bool HasTalmeVioWorksheet
		{
			get
			{
				// True as soon as any name in TalmeVioWorksheetNames resolves to an existing
				// sheet.
				return TalmeVioWorksheetNames.Any(name => Worksheets[name] != null);
			}
		}


		/// <summary>
		/// Queued sheet objects awaiting refresh; the check below is true whenever the list is
		/// non-empty, and Clear empties it after the refresh.
		/// </summary>
		public List<IGuidObject> SheetObjectsToRefresh { get; private set; }

		public void ClearSheetObjectsNeedRefreshing()
		{
			SheetObjectsToRefresh.Clear();
		}

		public bool SheetObjectsNeedRefreshing() => (SheetObjectsToRefresh.Count > 0);

		/// <summary>
		/// Keeps track of IguidObjects that specifically need re-rendering.
		/// That is, the user has changed configuration, legend etc. rather than
		/// a range address, which will trigger re-rendering anyway.
		/// This hashset can be thrown away after rendering is complete.
		/// </summary>
		public HashSet<Guid> ForceRefreshObjectGuids { get; private set; }

		/// <summary>
		/// A null object is ignored. The hash set stores each GUID once, so registering an object
		/// twice has no extra effect.
		/// </summary>
		public void RegisterForceRefresh(IGuidObject obj)
		{
			if (obj == null)
			{
				return;
			}
			ForceRefreshObjectGuids.Add(obj.Guid);
		}

		public void RegisterForceRefresh(Guid guid)
		{
			// Guid.Empty is ignored so it never enters the force-refresh set.
			if (guid == Guid.Empty)
			{
				return;
			}
			ForceRefreshObjectGuids.Add(guid);
		}

		public void ClearForceRefresh()
		{
			ForceRefreshObjectGuids.Clear();
		}

		public List<IGuidObject> SheetObjectsNamedRangesToRefresh { get; private set; }

		public void ClearSheetObjectsNamedRangesNeedRefreshing()
		{
			SheetObjectsNamedRangesToRefresh.Clear();
		}

		public bool SheetObjectsNamedRangesNeedRefreshing() => (SheetObjectsNamedRangesToRefresh.Count > 0);

		public List<CommentFrame> CommentFramesToRefresh { get; private set; }

		public void ClearCommentFramesToRefresh()
		{
			CommentFramesToRefresh.Clear();
		}

		public List<SmallMultipleChart> SmallMultiplesToRefresh { get; private set; }

		public void ClearSmallMultiplesNeedRefreshing()
		{
			SmallMultiplesToRefresh.Clear();
		}

		public bool SmallMultiplesNeedRefreshing() => (SmallMultiplesToRefresh.Count > 0);
		public bool CommentFramesNeedRefresh()
		{
			return CommentFramesToRefresh.Count > 0;
		}

		public List<DimensionSlicer> DimensionSlicersToRefresh { get; private set; }

		public void ClearDimensionSlicersNeedRefreshing()
		{
			DimensionSlicersToRefresh.Clear();
		}

		public bool DimensionSlicersNeedRefreshing() => (DimensionSlicersToRefresh.Count > 0);

		public List<Treemap> TreemapsToRefresh { get; private set; }

		public void ClearTreeMapsNeedRefreshing()
		{
			TreemapsToRefresh.Clear();
		}

		public bool TreeMapsNeedRefreshing() => (TreemapsToRefresh.Count > 0);

		public List<BusinessChart> BusinessChartsToRefresh { get; private set; }

		public void ClearBusinessChartsNeedRefreshing()
		{
			BusinessChartsToRefresh.Clear();
		}

		public bool BusinessChartsNeedRefreshing() => (BusinessChartsToRefresh.Count > 0);

		public List<Repeater> RepeatersToRefresh { get; private set; }

		public void ClearRepeatersNeedRefreshing()
		{
			RepeatersToRefresh.Clear();
		}

		public bool RepeatersNeedRefreshing() => (RepeatersToRefresh.Count > 0);

		public List<Map> MapsToRefresh { get; private set; }

		public void ClearMapsNeedRefreshing()
		{
			MapsToRefresh.Clear();
		}

		public bool MapsNeedRefreshing() => (MapsToRefresh.Count > 0);

		public void ApplySelectionLinks(ILinkedReport report)
		{
			// Selects links whose source is this report and that contain at least one
			// member-selection dimension link. Non-ReportLink entries are dropped by OfType, and
			// the query is lazy, so it is evaluated inside ApplyLinks.
			var links = from link in ReportLinks.OfType<ReportLink>()
						where
							link.SourceID == report.Guid
							&& link.DimensionLinks.Exists(gdl =>
								gdl.LinkType == ReportObjectLinkItemType.MemberSelections)
						select link;
			ApplyLinks(links, false);
		}

		public void ApplySelectionLinks(ILinkedReport report, string Dimension)
		{
			// Narrows the previous filter: a single dimension link must both be a member selection
			// and have a UniqueName exactly equal to Dimension.
			var links = from link in ReportLinks.OfType<ReportLink>()
						where
							link.SourceID == report.Guid
							&& link.DimensionLinks.Exists(gdl =>
								gdl.LinkType == ReportObjectLinkItemType.MemberSelections && gdl.UniqueName == Dimension)
						select link;
			ApplyLinks(links, false);
		}
	}
}
