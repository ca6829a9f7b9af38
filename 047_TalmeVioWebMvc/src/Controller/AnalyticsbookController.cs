using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Globalization;
using TalmeVio.Controller;
using TalmeVio.View;
using TalmeVio.Model;
using TalmeVio.Model.Analytics;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;
using Action = TalmeVio.Controller.Action;
using DataEngine = TalmeVio.Data.DataEngine;

namespace TalmeVio.Web.Mvc.Controller
{
	public class AnalyticsbookController : TalmeVio.Controller.AnalyticsbookController, IBookController
	{
		protected TalmeVio.Web.Mvc.Model.Analytics.Book _webAnalyticsBook ;

		public TalmeVio.Web.Mvc.Model.Analytics.Book WebAnalyticsBook
		{
			get { return _webAnalyticsBook; }
		}

		public AnalyticsbookController( TalmeVio.Data.DataEngine de, TalmeVio.Web.Mvc.Model.Analytics.Book book )
			: base( de, book )
		{
			_webAnalyticsBook = book ;
			ChangedHierarchies = new HashSet<string>() ;
		}

		protected override TalmeVio.Model.Analytics.Sheet CreateSheet()
		{
			return new TalmeVio.Web.Mvc.Model.Analytics.Sheet() ;
		}

		protected override TalmeVio.Model.SmallMultipleChart CreateSmallMultipleChart()
		{
			return new TalmeVio.Web.Mvc.Model.SmallMultipleChart() ;
		}

		protected override TalmeVio.Model.Treemap CreateTreemap()
		{
			return new TalmeVio.Web.Mvc.Model.Treemap() ;
		}

		public Sheet AddSheet(string name, string layoutType, Directions orient)
		{
			// the new sheet initial layout is based on the requested layout type
			Layout layout;
			LayoutPanel firstPane, secondPane;
			SplitPanelLayout splitLayout = null;

			switch (layoutType)
			{
				case "grid":
				case "smallmultiplechart":
				case "smallmultiplechartscatter":
					layout = new SinglePanelLayout();
					firstPane = ((SinglePanelLayout)layout).Panel;
					secondPane = null;

					break;
				case "gridandchart":
					splitLayout = new SplitPanelLayout();
					firstPane = new LayoutPanelWithSize(50);
					secondPane = new LayoutPanelWithSize(50);
					splitLayout.Panels.Add(firstPane);
					splitLayout.Panels.Add(secondPane);
					layout = splitLayout;

					break;
				case "gridandtreemap":
					splitLayout = new SplitPanelLayout();
					firstPane = new LayoutPanelWithSize(50);
					secondPane = new LayoutPanelWithSize(50);
					splitLayout.Panels.Add(firstPane);
					splitLayout.Panels.Add(secondPane);
					layout = splitLayout;

					break;
				default:
					throw new ArgumentException("Invalid sheet type.");
			}

			if (splitLayout != null)
				splitLayout.SplitOrientation = orient;

			Sheet newSheet = AddSheet(name, layout);

			ActivateSheet(newSheet.Name);

			Connection connection = this.Book.Connections.First();

			switch (layoutType)
			{
				case "grid":
					AddGrid(connection, firstPane);
					layout.TaskPaneMode = TaskPaneModes.Grid;
					break;
				case "gridandchart":
					AddGrid(connection, firstPane);
					AddSmallMultpleChart(secondPane, false);
					layout.TaskPaneMode = TaskPaneModes.Grid;
					break;
				case "gridandtreemap":
					AddGrid(connection, firstPane);
					Treemap treemap = AddTreemap(connection, secondPane);
					// The treemap colours come from the first alternative gradient, and the cell
					// VALUE and FORMAT_STRING are requested to support cube formats.
					new TreemapController(_de, this.Book.Workbook, treemap).SetupDefaultAppearance(TalmeVio.View.ChartBuilder.AltColorGradients[0]);
					treemap.DisplayBackForwardControls = false;
					treemap.UseCubeFormats = true;
					treemap.Legend.Enabled = false;
					treemap.Report.CellProperties.Add("VALUE");
					treemap.Report.CellProperties.Add("FORMAT_STRING");
					// Two measures go on rows for the treemap's size and colour, and the default
					// hierarchy goes on columns.
					SetupDefaultLayout(2, this.Book.Connections.First());
					layout.TaskPaneMode = TaskPaneModes.Treemap;
					break;
				case "smallmultiplechart":
				case "smallmultiplechartscatter":
					bool isScatter = layoutType == "smallmultiplechartscatter";
					SmallMultipleChart chart = AddSmallMultpleChart(firstPane, isScatter);
					layout.TaskPaneMode = isScatter ? TaskPaneModes.SMallMultipleChartScatterSelect : TaskPaneModes.SmallMultipleChart;
					if (!string.IsNullOrEmpty(chart.XYZHierarchy))
						chart.Report.FindDimension(chart.XYZHierarchy).Move(Axes.Rows);
 					break;
			}

			// Make sure all the controls have valid and unique names
			newSheet.Layout.Controls.ForEachControl(
				grid => grid.Name = grid.Guid.ToString(),
				table => table.Title = table.Guid.ToString(),
				slicer => slicer.Name = slicer.Guid.ToString(),
				chart => chart.Title = chart.Guid.ToString(),
				tm => tm.Caption = tm.Guid.ToString()
				) ;

			return newSheet ;
		}

		private SmallMultipleChart AddSmallMultpleChart(LayoutPanel pnl, bool isScatter)
		{
			Connection connection = this.Book.Connections.First();
			SmallMultipleChart chart = AddSmallMultiple(connection, pnl);

			ReportController.InitReportDefaults(chart.Report);

			SmallMultipleChartController chartController = new SmallMultipleChartController(_de, this.Book.Workbook, chart);
			chartController.SetupDefaultAppearance(
				ChartBuilder.GetColorPalette(chart.Template.ChartArea.AxisY.SeriesTemplate.Type),
				ChartBuilder.AxisLineColor,
				ChartBuilder.GridLineColor);

			chart.Template.Legend.Enabled = true;
			chart.Template.Legend.Position = Positions.Top;
			chart.DisplayBackForwardControls = false;
			chart.HideUnusedPanels = true;
			chart.WrapChartAreas = true;
			if (isScatter)
				chartController.SetChartType(0, TalmeVio.Model.Charting.SeriesChartType.Point, TalmeVio.Model.Charting.MarkerStyle.Circle, TalmeVio.Model.Charting.MarkerStyleEx.None, TalmeVio.Model.Charting.AxisType.Primary, SmallMultipleChart.JavascriptChartOptions.MapPlotTypes.Polygon, BusinessChart.ChartDefs.None);

			SetupDefaultLayout(isScatter ? 2 : 0, connection);

			return chart ;
		}

		/// <summary>
		/// Sets up the default layout for new figures
		///  If measurecount > 0, then that many measures are added onto the row axis.
		///  Then, the first 'ordered' hierarchy with a dimtype of 'time' (or the first dimension if there is none) is added on the next free axis
		/// </summary>
		private void SetupDefaultLayout( int measurecount, Connection conn )
		{
			List<Dictionary<string, string>> dims = _de.GetDimensions( conn ) ;

			//Find the first ordered time dimension and set it to x axis

			Dictionary<string, string> dim = dims.Where( d => _de.GetDimType( conn, d[ "DIMENSION_UNIQUE_NAME" ] ) == DimensionTypes.Date ).OrderBy( d => int.Parse( d[ "DIMENSION_ORDINAL" ], CultureInfo.InvariantCulture ) ).FirstOrDefault() ;

			// If no time dimension exists, the dimension with the lowest ordinal is used. If the
			// cube has no dimensions, dim stays null and the next lookup throws.
			if ( dim == null )
				dim = dims.OrderBy( d => int.Parse( d[ "DIMENSION_ORDINAL" ], CultureInfo.InvariantCulture ) ).FirstOrDefault() ;

			Axes xaxis = Axes.Rows ;

			string xhiername = _de.GetDimProp( conn, dim[ "DIMENSION_UNIQUE_NAME" ], "XL3_DEFAULT_HIERARCHY" ) ;

			Dictionary<Axes, List<HierarchyInfo>> hierOnAxis = new ();

			if ( measurecount > 0 )
			{
				// The measures are taken in caption order, up to measurecount of them. If fewer
				// exist, all of them are used.
				IEnumerable<MemberSelection> memberSelections = _de.GetMeasures( conn ).OrderBy( m => m[ "MEASURE_CAPTION" ] ).Take( measurecount ).Select( m => new MemberSelection( _de.InitMember( conn, m[ "MEASURE_UNIQUE_NAME" ] ), MemberSelectionType.Member, 0 ) ) ;
				MemberSelectionCollection sels = new MemberSelectionCollection( "" ) ;
				sels.AddRange( memberSelections ) ;

				string measurehiername = _de.GetCubeProp( conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" ) ;
				List<HierarchyInfo> newhierlist = new ( ) ;
				HierarchyInfo testInfo = new HierarchyInfo( measurehiername, false, sels ) ;
				newhierlist.Add( testInfo ) ;

				hierOnAxis.Add( Axes.Rows, newhierlist ) ;
				// When measures take the row axis, the default hierarchy moves to the column axis.
				xaxis = Axes.Columns ;
			}

			hierOnAxis.Add( xaxis, new List<HierarchyInfo> { new( xhiername, false ) } ) ;

			ApplySelections( hierOnAxis ) ;
		}

		/// <summary>
		/// Add grid to shetet. Force grid not to use title for web report because the web report has caption in button bar
		/// </summary>
		public override Grid AddGrid( Connection conn, LayoutPanel pnl)
		{
			Grid newgrid = base.AddGrid( conn, pnl ) ;
			// Titles are turned off because the web view shows the caption in the button bar.
			newgrid.UseTitle = false ;

			// Register the grid in the dependency tree
			DependentItem.ItemTypes itemGrid = DependentItem.ItemTypes.Grid;
			string sourceGridID = newgrid.Guid.ToString();
			string sourceSheetName = TalmeVio.Model.Analytics.Book.GetSheetName(newgrid);

			DependentItemCollection dependencyTree = _webAnalyticsBook.WebBook.DependencyTree;

			DependentItem NewDependentItem = new DependentItem { SheetName = sourceSheetName, ItemType = itemGrid, ID = sourceGridID };

			dependencyTree.Add(NewDependentItem);

			return newgrid;
		}

		private ReportController GetReportController( IGuidObject ctrl, TalmeVio.Data.ReportDefinition.Report rep )
		{
			if ( ctrl is TalmeVio.Model.IMultidimensionalLayoutObject mob )
				return new ReportController( _de, mob ) ;
			else
				// shouldn't really happen but perhaps a bit of future-proofing...
				return new ReportController( _de, rep ) ;
		}

		/// <summary>
		/// Pass in a list of member unique names which can either be hierarchies or members of a hierarchy
		/// The action string MUST be "KeepOnly Member", otherwise the description won't be changed in the browser.
		/// This is done because we have to keep track of the description
		/// </summary>
		/// <param name="members">The list of unique names of members</param>
		public void KeepOnly( IEnumerable<string> members )
		{
			Action action = CreateAction( "KeepOnly Member" );
			KeepOnly( members, action );
			ExecuteAndAddAction( action );
		}

		public void KeepOnly( IEnumerable<string> members, Action action )
		{
			Connection conn = _book.ActiveSheet.GetFirstReport().Connection;
			Dictionary<string, List<string>> membersByHier = new();
			foreach ( string mem in members )
			{
				string hier = _de.GetMemberProp( conn, mem, "HIERARCHY_UNIQUE_NAME" );
				if ( !membersByHier.TryGetValue( hier, out List<string> mems ) )
				{
					mems = new List<string>();
					membersByHier.Add( hier, mems );
				}
				mems.Add( mem );
			}

			foreach ( IGuidObject ctrl in Book.ActiveSheet.Layout.Controls )
			{
				TalmeVio.Data.ReportDefinition.Report rep = ctrl.GetReport();
				if ( rep != null )
					KeepOnly( membersByHier, ctrl, rep, action );
			}
		}

		private  void KeepOnly( Dictionary<string, List<string>> membersByHier, IGuidObject ctrl, TalmeVio.Data.ReportDefinition.Report rep, Action action )
		{
			// The selections are saved when the command is built, not when it runs. Undo therefore
			// restores the state from before the whole action.
			Dictionary<string, string> oldSelections = GetDimensionMemberSelectionXml( rep, membersByHier.Keys );

			Command cmd = new Command(
				() => KeepOnlyExec( membersByHier, ctrl, rep ),
				() => SetDimensionMemberSelections( ctrl, rep, oldSelections )
			) ;

			action.Commands.Add( cmd ) ;
		}

		private void KeepOnlyExec( Dictionary<string, List<string>> membersByHier, IGuidObject ctrl, TalmeVio.Data.ReportDefinition.Report rep )
		{
			foreach ( KeyValuePair<string, List<string>> kvp in membersByHier )
			{
				Dimension curhier = rep.FindDimension( kvp.Key );
				// Any existing selections on the hierarchy, including a slicer reference, are
				// replaced by exactly the listed members.
				curhier.MemberSelections.Clear();

				foreach ( string mem in kvp.Value )
					curhier.MemberSelections.Add( new MemberSelection( _de.InitMember( rep.Connection, mem ), MemberSelectionType.Member, 0 ) );
			}

			ControlChanged( ctrl );

			foreach ( string hierName in membersByHier.Keys )
				HierarchyChanged( hierName );
		}

		public void KeepOnlyExcept(IGuidObject ctrl, IEnumerable<string> members)
		{
			Action action = CreateAction( "KeepOnlyExcept Member" ) ;
			KeepOnlyExcept(ctrl, members, action);
			// An action with no commands is not recorded, so an empty undo step is never created.
			// This happens when the control is not a grid.
			if ( action.Commands.Count > 0 )
				ExecuteAndAddAction( action );
		}

		private void KeepOnlyExcept(IGuidObject srcctrl, IEnumerable<string> members, Action a )
		{
			if ( srcctrl is not Grid grd )
				return;

			List<List<MemberInfoList>> allMembers = new() ;
			allMembers.Add( grd.MembersOnColumns );
			allMembers.Add( grd.MembersOnRows );
			
			Connection conn = _book.ActiveSheet.GetFirstReport().Connection;
			Dictionary<string, List<string>> exclusionsByHier = new Dictionary<string, List<string>>();
			foreach (string mem in members)
			{
				string hiernme = _de.GetMemberProp( conn, mem, "HIERARCHY_UNIQUE_NAME" ) ;
				if ( !exclusionsByHier.TryGetValue( hiernme, out List<string> mems ) )
				{
					mems = new List<string>();
					exclusionsByHier.Add( hiernme, mems );
				}
				// The same member passed twice is added only once.
				if ( !mems.Contains( mem ) )
					mems.Add( mem ) ;
			}

			foreach ( IGuidObject ctrl in Book.ActiveSheet.Layout.Controls )
			{
				TalmeVio.Data.ReportDefinition.Report rep = ctrl.GetReport();
				if ( rep != null )
					KeepOnlyExcept( ctrl, rep, exclusionsByHier, allMembers, a );
			}
		}

		private void KeepOnlyExcept( IGuidObject ctrl, TalmeVio.Data.ReportDefinition.Report rep, Dictionary<string, List<string>> exculsionsByHier, List<List<MemberInfoList>> allMembers, Action action )
		{
			Dictionary<string, string> oldSelections = GetDimensionMemberSelectionXml( rep, exculsionsByHier.Keys ) ;
			
			Command cmd = new Command(
				() => KeepOnlyExceptExec( ctrl, rep, exculsionsByHier, allMembers ),
				() => SetDimensionMemberSelections( ctrl, rep, oldSelections )
			) ;

			action.Commands.Add( cmd ) ;
		}

		private void KeepOnlyExceptExec( IGuidObject ctrl, TalmeVio.Data.ReportDefinition.Report rep, Dictionary<string, List<string>> exculsionsByHier, List<List<MemberInfoList>> allMembers )
		{
			List<Dimension> changedHiers = new List<Dimension>() ;

			ReportController _rc = this.GetReportController( ctrl, rep );

			foreach ( KeyValuePair<string, List<string>> kvp in exculsionsByHier )
			{
				// Find the members in the grid for that hier
				MemberInfoList excludedMembers = ( from a in allMembers from b in a  where b.UniqueName == kvp.Key select b ).First() ;
				Dimension dim = rep.FindDimension( kvp.Key );
				_rc.KeepAllExcept( dim, excludedMembers, kvp.Value );
				changedHiers.Add( dim ) ;
			}

			ControlChanged( ctrl );

			foreach ( Dimension changedHier in changedHiers )
				HierarchyChanged( changedHier.UniqueName );
		}


		public void Drill( string member, bool drillup )
		{
			Action action = CreateAction( "Drill Member" ) ;
			Drill( member, drillup, action );
			if ( action.Commands.Count > 0 )
				ExecuteAndAddAction( action );
		}

		private void Drill( string member, bool drillup, Action a )
		{
			foreach ( IGuidObject ctrl in Book.ActiveSheet.Layout.Controls )
			{
				TalmeVio.Data.ReportDefinition.Report rep = ctrl.GetReport();
				if ( rep != null && rep.TryFindDimension(_de.GetMemberProp( rep.Connection, member, "HIERARCHY_UNIQUE_NAME"), out var d ) )
				{
					GridMemberCell memCell = new GridMemberCell(d.Dimensions.Axis.ID, d.Dimensions.IndexOf(d), -1, member, MemberInfo.MemberTypes.Member);
					List<GridMemberCell> cells = new List<GridMemberCell> { memCell };
					Drill(drillup, ctrl, rep, cells, a);
				}
			}
		}

		private void Drill( bool drillup, IGuidObject ctrl, TalmeVio.Data.ReportDefinition.Report rep, List<GridMemberCell> cells, Action action )
		{
			Dictionary<string, string> oldSelections = GetDimensionMemberSelectionXml( rep, cells ) ;
			
			Command cmd = new Command(
				() => DrillExec( drillup, ctrl, rep, cells ),
				() =>
				{
					// Undo for drill-within-data restores the saved member selections. For any
					// other drill mode, undo runs the same drill again instead, so it acts as a
					// toggle that reverses itself.
					if ( rep.DrillMode == DrillModes.Into )
						SetDimensionMemberSelections( ctrl, rep, oldSelections ) ;
					else
						DrillExec( drillup, ctrl, rep, cells ) ;
				}
			) ;

			action.Commands.Add( cmd ) ;
		}

		private void DrillExec( bool drillup, IGuidObject ctrl, TalmeVio.Data.ReportDefinition.Report rep, List<GridMemberCell> cells )
		{
			ReportController _rc = this.GetReportController( ctrl, rep );
			IEnumerable<Dimension> changedHiers ;
			// Drill up is honoured only in DrillWithinData mode. In every other mode a drill-up
			// request falls through to an ordinary DrillMembers call.
			if ( drillup && rep.DrillMode == DrillModes.Into )
				changedHiers = _rc.DrillMembersUp( cells ) ;
			else
				changedHiers = _rc.DrillMembers( cells ) ;
			ControlChanged( ctrl ) ;
			foreach ( Dimension changedHier in changedHiers )
				HierarchyChanged( changedHier.UniqueName );
		}

		/// <summary>
		/// Drills across to drillToHierarchy, looking up the level number of the level unique name passed in
		/// </summary>
		public void DrillAcross( string[] members, string drillToHierarchy, string drillToLevel )
		{
			TalmeVio.Data.ReportDefinition.Report fstRep = _book.ActiveSheet.GetFirstReport();
			if (fstRep is not null)
			{
				int drillToLevelNumber = int.Parse(_de.GetLevelProp(fstRep.Connection, drillToLevel, "LEVEL_NUMBER"));
				DrillAcross(members, drillToHierarchy, drillToLevelNumber);
			}
		}

		/// <summary>
		/// Drillsdown to drillToHierarchy passed in requires its level number in arguments
		/// </summary>
		public void DrillAcross( string[] members, string drillToHierarchy, int drillToLevel )
		{
			Action action = CreateAction( "Drill Across" );

			TalmeVio.Data.ReportDefinition.Report rep = _book.ActiveSheet.GetFirstReport();
			Connection conn = rep.Connection ;

			Dictionary<Axes, List<HierarchyInfo>> allHiers = GatherExistingLayout( AllAxes );

			// Copy list where necessary (can drill down on an axis...)
			Dictionary<Axes, List<HierarchyInfo>> dapHiers = new Dictionary<Axes, List<HierarchyInfo>>();

			foreach ( Axes axis in AllAxes )
			{
				if ( allHiers.TryGetValue( axis, out List<HierarchyInfo> existinghiers ) )
				{
					List<HierarchyInfo > newhiers = new List<HierarchyInfo>( existinghiers.Count );
					dapHiers.Add( axis, newhiers );

					for ( int i = 0; i < existinghiers.Count; i++ )
					{
						HierarchyInfo hierinf = existinghiers[ i ];
						newhiers.Add( new HierarchyInfo( hierinf.UniqueName, hierinf.RequiresSlicer ) );
					}
				}
			}

			// Make sure the member is not on the row or column axis, and place it in the filter
			Axes drillToAxis = Axes.Columns ;
			Axes foundAxis = Axes.Filters ;
			int hierIndex = 0 ;

			string[] curmemberagain = null;

			foreach (string member in members)
			{
				string hiername = _de.GetMemberProp(conn, member, "HIERARCHY_UNIQUE_NAME");
				// Every drilled member's hierarchy must already be on a report axis, otherwise the
				// drill is rejected before anything changes.
				if ( !TryFindHierarchy( dapHiers, hiername, out foundAxis, out hierIndex ) )
					throw new ArgumentException("Could not find " + hiername + ".");

				drillToAxis = foundAxis ;
				HierarchyInfo foundHier = dapHiers[ foundAxis ][ hierIndex ];

				string foundHierName = foundHier.UniqueName ;
				const bool foundHierRequiresSlicer = false;
				MemberSelectionCollection newSelections = new MemberSelectionCollection( "" );
				newSelections.Add( new MemberSelection( _de.InitMember( conn, member ), MemberSelectionType.Member, 0 ) );
				HierarchyInfo valueToInsert = new HierarchyInfo( foundHierName, foundHierRequiresSlicer, newSelections ) ;
				// The member's hierarchy moves to the filter axis, sliced to that member. The
				// drill-to hierarchy is later placed on the axis this hierarchy came from.
				dapHiers[ foundAxis ].RemoveAt( hierIndex );
				dapHiers[ Axes.Filters ].Add( valueToInsert );

				if (hiername == drillToHierarchy)
					curmemberagain = new string[] { member };
			}
			
			bool foundDrillTo = TryFindHierarchy( dapHiers, drillToHierarchy, out foundAxis, out hierIndex ) ;
			if ( curmemberagain == null )
			{
				if ( !foundDrillTo || foundAxis == Axes.Values )
				{
					// if we're simply 'rolling up' a filter with a single selection that is not visible, then drill into that
					//  Measures are a special case because if they get drilled into, that implies that we want them on rows, however when there are multiple filter selections
					//  we don't really want to affect the Filter axis, we simply want to keep 'all except' selections.

					curmemberagain = new string[] { _de.GetHierProp( conn, drillToHierarchy, "DEFAULT_MEMBER" ) } ;
				}
				else // found DrillTo hierarchy on an axis other than measures
				{
					MemberSelectionCollection sel = new MemberSelectionCollection( "" ) ;
					bool requiresSlice = false;
					AddSelections( rep.FindDimension(drillToHierarchy), sel, ref requiresSlice ) ;
					curmemberagain = sel.Where(sel => sel.Item is Member).Select(sel => ((Member)sel.Item).UniqueName).ToArray();
				}
			}

			MemberSelectionCollection selections = new MemberSelectionCollection( "" );
			selections.AddRange( curmemberagain.Select( m => new MemberSelection( _de.InitMember( conn, m ), MemberSelectionType.DescendantsToLevel, drillToLevel ) ) ) ;
			HierarchyInfo newDrillToHier = new HierarchyInfo( drillToHierarchy, false, selections );

			if ( foundDrillTo )
			{
				// If the DrillToHierarchy was already placed on an axis, clear it out and put it on the axis of the drilled member
				dapHiers[ foundAxis ].RemoveAt(hierIndex);

				// An axis is never left empty. Either measures are added, or a hierarchy is pulled
				// in from Measures or Filter.
				if (dapHiers[foundAxis].Count == 0)
				{
					// If we took out the last one, put back measures
					if ( !TryFindHierarchy( dapHiers, drillToHierarchy, out Axes foundAxis2, out int hierIndex2 ) )
					{
						HierarchyInfo measInfo = new HierarchyInfo( _de.GetCubeProp( conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" ), false );
						dapHiers[ foundAxis ].Add( measInfo );
					}
					else if ( foundAxis2 == Axes.Values || foundAxis2 == Axes.Filters )
					{
						HierarchyInfo swapInfo = dapHiers[ foundAxis2 ][ hierIndex2 ];
						dapHiers[ foundAxis2 ].RemoveAt(hierIndex2);
						dapHiers[foundAxis].Add(swapInfo);
					}
				}
			}

			dapHiers[drillToAxis].Add(newDrillToHier);
			// Nothing runs until ExecuteAndAddAction, so the layout change and the later member
			// work form a single undo step.
			ApplySelections(dapHiers, action) ; // Apply selections first so the hierarchy is on the right axis so the members calculate correctly
			ExecuteAndAddAction( action );
		}

		public void ApplySelections( Dictionary<Axes, List<HierarchyInfo>> axisHierarchies)
		{
			Action action = CreateAction("Change Slicer");
			ApplySelections(axisHierarchies, action);
			ExecuteAndAddAction(action);
		}

		/// <summary>
		/// Applies the AxisHierarchies to all the grids and tables on the sheet
		/// Also applies filter member selections to the filter slicers
		/// </summary>
		private void ApplySelections( Dictionary<Axes, List<HierarchyInfo>> axisHierarchies, Action action )
		{
			Dictionary<Axes, List<HierarchyInfo>> oldAxisHiers = GatherExistingLayout( axisHierarchies.Keys ) ;

			Command cmd = new Command(
				() => ApplySelectionsExec( axisHierarchies ),
				() => ApplySelectionsExec( oldAxisHiers )
			) ;

			action.Commands.Add( cmd ) ;
		}

		/// <summary>
		/// Actual implementation of applying the axis hierarchies to the report.
		/// Note that it is necessary to re-query the report afterwards, since the change of hierarchies on axis can cause changes to the members on the axes ("FirstInRow"...)
		/// </summary>
		/// <param name="axisHierarchies">A dictionary of the new arrangement of hierarchies on axes and the selections for hierarchies in the filter</param>
		private void ApplySelectionsExec( Dictionary<Axes, List<HierarchyInfo>> axisHierarchies )
		{
			Connection conn = this.Book.Connections.First() ;
			Sheet sht = Book.ActiveSheet ;
			ReportLinkController repcontroller = new ReportLinkController( this.Book.Workbook ) ;

			HashSet<DimensionSlicer> movedselects = new HashSet<DimensionSlicer>() ;

			TalmeVio.Data.ReportDefinition.Report fstRep = sht.GetFirstReport();
			// These selections are captured before any slicer or report is changed. Once slicers
			// are deleted or re-pointed below, the selections they held can no longer be read
			// back.
			Dictionary<string, string> valsToRestore = StoreMemberSelectionsForFilterChanges( fstRep, axisHierarchries: axisHierarchies ) ;

			// Setup the filter axis next, because one slicer per hierarchy - update the member selections if any selections are specified for that hierarchy
			axisHierarchies.TryGetValue( Axes.Filters, out List<HierarchyInfo> filters ) ;

			DimensionSlicer[] filterSlicers = filters == null ? null : new DimensionSlicer[ filters.Count ] ;

			List<DimensionSlicer> requiredSlicers = new List<DimensionSlicer>( sht.Slicers ) ;
			// The existing slicers are moved into requiredSlicers and the sheet list is emptied.
			// Each slicer matched by a filter hierarchy is put back in filter order, and whatever
			// remains unmatched is deleted further down.
			sht.Slicers.Clear();

			Worksheet wks = Book.Workbook.Worksheets[ "@@TALMEVIOSLICERS@@" ] ;

			int firstFilterIndex = -1 ;

			if ( filters != null )
			{
				for (int i = 0; i < filters.Count; i++)
				{
					HierarchyInfo filterHier = filters[i];

					// Look through the required slicers for one with a match
					int idx = requiredSlicers.FindIndex((s => s.Report.Axes[Axes.Rows].Dimensions[0].UniqueName == filterHier.UniqueName));

					TalmeVio.Web.Mvc.Model.DimensionSlicer newSlicer ;
					Dimension newHier ;

					if ( idx == -1 ) // New slicer, create it
					{
						if ( firstFilterIndex == -1 )
							firstFilterIndex = FindFirstDepTreeIndex( sht.Layout.Controls ) ;

						newSlicer = new TalmeVio.Web.Mvc.Model.DimensionSlicer
						{
							Width = 150,
							Height = 37,
							MustHaveSelection = true,
							DataSourceType = DataSourceTypes.Cube,
							Report = _de.BuildReport( conn, false )
						};
						newHier = newSlicer.Report.FindDimension( filterHier.UniqueName ) ;
						newHier.Move( Axes.Rows ) ;
						newSlicer.ShowTitle = true ;
						newSlicer.Name = newHier.Caption ;

						DependentItem depItem = new DependentItem { ID = newSlicer.Guid.ToString(), ItemType = DependentItem.ItemTypes.DimensionSlicer, SheetName = "@@TALMEVIOSLICERS@@" } ;
						wks.DimensionSlicers.Add( newSlicer ) ;
						// The slicer is inserted ahead of the first dependency-tree entry
						// belonging to a sheet control, so it is evaluated before the controls
						// that read from it. If no such entry exists the index is 0.
						WebAnalyticsBook.WebBook.DependencyTree.Insert(firstFilterIndex, depItem);
						sht.Slicers.Add(newSlicer);
					}
					else
					{
						newSlicer = (TalmeVio.Web.Mvc.Model.DimensionSlicer)requiredSlicers[ idx ];
						newHier = newSlicer.Report.Axes[ Axes.Rows ].Dimensions[0] ;
						sht.Slicers.Add( newSlicer ) ;
						requiredSlicers.RemoveAt( idx ) ;
					}

					bool setSelectAll = false ;

					setSelectAll |= SetupHierarchySelections( conn, newHier, filterHier ) ;

					// Since drilling down in the filter slicer is not supported...
					if ( (!setSelectAll) && ( valsToRestore.TryGetValue( newHier.UniqueName, out string restoreSelectionsXml ) ) )
					{
						this.SetDimensionMemberSelections( newSlicer, newSlicer.Report, newHier.UniqueName, restoreSelectionsXml);
						setSelectAll = true ;
					}

					if ( setSelectAll )
					{
						// Notify the web logic that the change came from a change to the selections of this slicer
						WebAnalyticsBook.WebBook.DimensionSlicerChanged(newSlicer);
						movedselects.Add( newSlicer ) ;
					}
				
					bool selectAll = newSlicer.SelectAll;
					// A slicer stays hidden and selects all unless the hierarchy requires a slicer
					// and it has more than a single plain member selected. A single plain member
					// is applied directly, with no visible slicer.
					newSlicer.SelectAll = filterHier.RequiresSlicer == false || HasMultipleSelections(newHier) == false;
					newSlicer.Visible = !newSlicer.SelectAll;
					if (selectAll != newSlicer.SelectAll)
						movedselects.Add(newSlicer);

					// filterSlicers is aligned by index with the filter list. SetupMembers relies
					// on this when it points each report's i-th filter dimension at
					// filterSlicers[i].
					filterSlicers[ i ] = newSlicer ;
				}
			}
		
			// Each leftover slicer is removed from the dependency tree, its report links, the
			// slicer worksheet and the sheet. This is done before the reports are rebuilt so that
			// no control keeps a reference to a deleted slicer.
			for (;requiredSlicers.Count > 0;)
			{
				DimensionSlicer oldslicer = requiredSlicers[0];
				string dependentItemId = oldslicer.Guid.ToString();
				WebAnalyticsBook.WebBook.DependencyTree.RemoveAll(di => di.ID == dependentItemId);
				repcontroller.DeleteLinkedReport( oldslicer ) ;

				wks.DimensionSlicers.Remove( oldslicer );
				sht.Slicers.Remove( oldslicer );
				requiredSlicers.RemoveAt( 0 ) ;
			}

			// Now setup the grids, tables, charts
			foreach ( IGuidObject ctrl in Book.ActiveSheet.Layout.Controls )
			{
				TalmeVio.Data.ReportDefinition.Report rep = ctrl.GetReport();
				if ( rep != null )
				{
					// Axes are rearranged before members are set. SetupMembers indexes
					// axinstance.Dimensions[i] by position, so it assumes each axis already holds
					// the new hierarchies in the order given.
					bool banyChanged = SetupAxes( axisHierarchies, AllAxes, rep );
					bool linksChanged = false ;
					SetupMembers( axisHierarchies, valsToRestore, AllAxes, filterSlicers, ctrl, rep, ref banyChanged, ref linksChanged ) ;
					if ( linksChanged && ctrl is ILinkedReport ilr )
						repcontroller.UpdateCustomSelectionLinks(ilr );

					HierarchiesMoved(ctrl, rep);
					if ( banyChanged )
						ControlChanged( ctrl );
				}
			}

			// Update the links so that measures keep track of any new selections on their slicers
			foreach ( DimensionSlicer movedslicer in movedselects )
				this.Book.Workbook.ApplyCustomMemberSelectionLinks( movedslicer ) ;
		}

		private Dictionary<string,string> StoreMemberSelectionsForFilterChanges(TalmeVio.Data.ReportDefinition.Report rep, Dictionary<Axes, List<HierarchyInfo>> axisHierarchries )
		{
			IEnumerable<string> requiredFilterHiers = from d in rep.Axes[Axes.Filters].Dimensions select d.UniqueName;
			IEnumerable<string> existingNonFilterHiers = from a in rep.Axes where ReportAxes.Contains(a.ID) from d in a.Dimensions  select d.UniqueName;
			IEnumerable<string> mainlyNonFilterHiers = from kvp in axisHierarchries where ReportAxes.Contains(kvp.Key) from hiers in kvp.Value select hiers.UniqueName;
			IEnumerable<string> mainlyFilterHiers = from kvp in axisHierarchries where kvp.Key == Axes.Filters from hiers in kvp.Value select hiers.UniqueName;
			HashSet<string> curFiltHiers = new HashSet<string>(requiredFilterHiers) ;
			HashSet<string> curNonFiltHiers = new HashSet<string>(existingNonFilterHiers) ;
			HashSet<string> reqFiltHiers = new HashSet<string>(mainlyFilterHiers) ;
			HashSet<string> reqNonFiltHiers = new HashSet<string>(mainlyNonFilterHiers) ;

			// Only concerened with existing hiers on filter axis to move elsewhere as is requred by the application of selections
			curFiltHiers.IntersectWith(reqNonFiltHiers);
			// Only concerned with existing hiers on other axes being moved on filter axis
			curNonFiltHiers.IntersectWith(reqFiltHiers);

			// We need to return the MemberSelection values as xml so we can remove all references to the existing report before we re-apply (since once 
			//  we restore this string, we will have both references in existence at the same time

			Dictionary<string, string> retxml = GetDimensionMemberSelectionXml(rep, curNonFiltHiers);

			foreach ( string needsrestore in curFiltHiers )
			{
				// Each hierarchy on the filter axis is expected to hold a single selection
				// pointing at its slicer. Its real selections are therefore read from that
				// slicer's own report rather than from this report.
				DimensionSlicerSelectionItem item = (DimensionSlicerSelectionItem) rep.Axes[Axes.Filters].Dimensions[needsrestore].MemberSelections[0].Item;
				retxml[needsrestore] = GetDimensionMemberSelectionXml(item.Slicer.Report, needsrestore );
			}

			return retxml ;
		}

		private static bool HasMultipleSelections(Dimension slicerDim)
		{
			return slicerDim.MemberSelections.Count > 1 ||
			       (slicerDim.MemberSelections.Count == 1 && (slicerDim.MemberSelections[0].Item is not Member || slicerDim.MemberSelections[0].SelectionType != MemberSelectionType.Member));
		}

		private bool SetupAxes( Dictionary<Axes, List<HierarchyInfo>> axisHierarchies, Axes[] axes, TalmeVio.Data.ReportDefinition.Report rep )
		{
			bool banychanged = false ;

			foreach ( Axes ax in axes )
			{
				if ( ax == Axes.Values )
					continue ;

				// SetupAxes is setup to treat not found by clearing out the hierarchies on the applicable axis

				Axis axinstance = rep.Axes[ ax ];

				string[] axDims = null;

				if ( axisHierarchies.TryGetValue( ax, out List<HierarchyInfo> newhiers ) && newhiers.Count > 0 )
				{
					axDims = newhiers.Select( h=> h.UniqueName ).ToArray() ;
				}

				// The hierarchies are moved only when the axis content differs from the target. An
				// empty axis is compared as null, so an axis that is empty and has no target list
				// counts as unchanged.
				if ( !TalmeVio.Collections.IList.Equals((axinstance.Dimensions.Count == 0) ? null : axinstance.Dimensions.Select(h => h.UniqueName).ToArray(), axDims))
				{
					while (axinstance.Dimensions.Count > 0)
						axinstance.Dimensions[ 0 ].Move( Axes.Values ) ;
					if ( axDims != null )
						foreach ( string newh in axDims )
							rep.FindDimension( newh ).Move( ax ) ;
					banychanged = true ;
				}
			}

			return banychanged ;
		}

		private void SetupMembers( Dictionary<Axes, List<HierarchyInfo>> axisHierarchries, Dictionary<string,string> valuesToRestore, Axes[] axes, DimensionSlicer[] filterSlicers, IGuidObject ctrl, TalmeVio.Data.ReportDefinition.Report rep, ref bool repChanged, ref bool linksChanged )
		{
			foreach ( Axes ax in axes )
			{
				if ( axisHierarchries.TryGetValue( ax, out List<HierarchyInfo> newhiers ) )
				{
					Axis axinstance = rep.Axes[ ax ];
					for (int i = 0; i < newhiers.Count; i++)
					{
						HierarchyInfo r = newhiers[i];
						// The Measures axis is not rearranged by SetupAxes, so its hierarchies are
						// looked up by name. Every other axis is indexed by position and assumes
						// SetupAxes has already aligned it.
						Dimension dimension = ax == Axes.Values ? rep.FindDimension(r.UniqueName) : axinstance.Dimensions[i];

						if ( ax == Axes.Filters )
						{
							// Check if it's there, and not just an item, then change it to point to the slicer
							if ( 
								(dimension.MemberSelections.Count != 1) ||
								(!(dimension.MemberSelections[ 0 ].Item is DimensionSlicerSelectionItem item)) ||
								   ((item).Slicer != filterSlicers[ i ]) )
							{
								dimension.MemberSelections.Clear() ;
								dimension.MemberSelections.Add( new MemberSelection( new DimensionSlicerSelectionItem( this._book.Workbook, filterSlicers[ i ] ), MemberSelectionType.Member, 0 ) ) ;
								repChanged = linksChanged = true ;
							}
						}
						else
						{
							bool restoreSelections = SetupHierarchySelections( rep.Connection, dimension, r ) ;

							// We can just "restore" filter selections to a different hierarchy.  This is important when moving hierarchies around where their hierarchy selections must be restored.
							// but placed on a different hierarchy type
							if ( (!restoreSelections) && ( valuesToRestore.TryGetValue( dimension.UniqueName, out string restoreSelectionsXml ) ) )
							{
								this.SetDimensionMemberSelections( ctrl, rep, dimension.UniqueName, restoreSelectionsXml);
								restoreSelections = true ;
							}
						
							repChanged |= restoreSelections ;

							// Un-slice the hier
							if ( dimension.MemberSelections.Count == 1 && dimension.MemberSelections[ 0 ].Item is DimensionSlicerSelectionItem )
							{
								dimension.MemberSelections.Clear() ;
								repChanged = linksChanged = true ;
							}
						}
					}
				}
			}
		}

		private bool SetupHierarchySelections( Connection conn, Dimension hier, HierarchyInfo hierinfo )
		{
			if ( hierinfo.HasSelections )
			{
				bool ismeasures = hier.UniqueName == _de.GetCubeProp( conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" );

				hier.MemberSelections.Clear() ;
				foreach ( MemberSelection sel in hierinfo.Selections )
				{
					MemberSelection newsel = new MemberSelection();
					newsel.CopyFrom( sel );
					hier.MemberSelections.Add( newsel );
				}
				return true ;
			}
			return false ;
		}

		protected override void ControlChanged( IGuidObject ctrl )
		{
			base.ControlChanged( ctrl );

			// Also need the code in the base class for notifying the web part of changed controls
			ctrl.ForControl(
				grd => WebAnalyticsBook.WebBook.GridChanged( grd ),
				tbl => WebAnalyticsBook.WebBook.TableChanged( tbl ),
				sli => WebAnalyticsBook.WebBook.DimensionSlicerChanged( (TalmeVio.Web.Mvc.Model.DimensionSlicer) sli ),
				chrt => WebAnalyticsBook.WebBook.SmallMultipleChartChanged( (TalmeVio.Web.Mvc.Model.SmallMultipleChart)chrt ),
				trmp => WebAnalyticsBook.WebBook.TreemapChanged( (TalmeVio.Web.Mvc.Model.Treemap)trmp )
				);
		}

		protected override void HierarchyChanged( string uniquename )
		{
			base.HierarchyChanged( uniquename ) ;

			// Hierarchy names are collected for the web layer and are never cleared here.
			ChangedHierarchies.Add( uniquename ) ;
		}

		public HashSet<string> ChangedHierarchies { get; private set; }

		/// <summary>
		/// find the first index of dependetency tree
		/// </summary>
		private int FindFirstDepTreeIndex(IEnumerable<IGuidObject> list)
		{
			HashSet<string> listObjects = new HashSet<string>();
			foreach (IGuidObject guid in list)
			{
				listObjects.Add(guid.Guid.ToString());
			}

			for (int index = 0; index < WebAnalyticsBook.WebBook.DependencyTree.Count; ++ index )
			{
				if (listObjects.Contains(WebAnalyticsBook.WebBook.DependencyTree[index].ID))
				{
					return index;
				}
			}

			// If no control is found, the slicer is inserted at the front of the tree.
			return 0;
		}

		public void DrillTreemap( TalmeVio.Web.Mvc.Model.Treemap tree, int[] path )
		{
			Action action = CreateAction( "Change Slicer" ) ;
			DrillTreemap( tree, path, action );
			ExecuteAndAddAction( action ) ;
		}

		private void DrillTreemap( TalmeVio.Web.Mvc.Model.Treemap tree, int[] path, Action a )
		{
			var rects = tree.Rectangles ;
			//get all the rectangles up until the last level
			List<TalmeVio.View.Treemaps.TreemapValue> allRectangles = new List<TalmeVio.View.Treemaps.TreemapValue>() ;
			foreach ( var i in path )
			{
				var r = rects[ i ] ;
				allRectangles.Add( r ) ;
				rects = r.Children ;
			}

			// An empty path leaves the action with no commands, though ExecuteAndAddAction is
			// still called.
			if ( allRectangles.Count == 0 )
				return ;

			// if there are more than one rectangle, keep only the last level
			//last level will be collapsed

			List<string> ExculdeMembers = new () ;
			// Every level except the last is narrowed to its own member. The last level is drilled
			// into rather than kept.
			for ( int i = 0; i < allRectangles.Count - 1; ++i )
				ExculdeMembers.AddRange( allRectangles[ i ].UniqueNames ) ;

			KeepOnly( ExculdeMembers, a ) ;

			foreach ( string uniqueName in allRectangles[ allRectangles.Count - 1 ].UniqueNames )
				Drill( uniqueName, false, a ) ;
		}

		protected override void DeleteControls( DimensionSlicer[] slicersToRemove, IGuidObject[] controlsToRemove )
		{
			var slicerGuidsToRemove = slicersToRemove.Select(slicer => slicer.Guid).ToArray();
			var controlGuidsToRemove = controlsToRemove.Select(ctrl => ctrl.Guid).ToArray();

			// Dependency entries are removed before the base deletion, while the GUIDs are still
			// known. new Guid throws if an ID is not in GUID format.
			WebAnalyticsBook.WebBook.DependencyTree.RemoveAll(di => slicerGuidsToRemove.Contains(new Guid(di.ID)));
			WebAnalyticsBook.WebBook.DependencyTree.RemoveAll(di => controlGuidsToRemove.Contains(new Guid(di.ID)));

			base.DeleteControls(slicersToRemove, controlsToRemove);
		}

		public override void UpdateLayout( TalmeVio.Model.Analytics.Sheet sheet, TalmeVio.Model.Analytics.Layout layout, Directions orient, int[] newOrder, DrillModes drillMode, int pagemems, int sectionmems, bool wrapchartareas )
		{
			base.UpdateLayout( sheet, layout, orient, newOrder, drillMode, pagemems, sectionmems, wrapchartareas );
			ResizeFloatingObjectsWithSizeRecalc( sheet );
		}

		/// <summary>
		/// Resizes sheet layout panels to the specified percentages.
		/// </summary>
		public void ResizePanel( int resizeAt, float percentage )
		{
			SplitPanelLayout splitLayout = (SplitPanelLayout) Book.ActiveSheet.Layout ;
			// Worked example: with a minimum of 10, a request for 95 is clamped to 90, which gives
			// panels of 90 and 10.
			float newPercentage = Math.Max( percentage, splitLayout.MinimumPercentage ) ;
			newPercentage = Math.Min( newPercentage, 100f - splitLayout.MinimumPercentage ) ;
			( (LayoutPanelWithSize) splitLayout.Panels[ 0 ] ).Percentage = newPercentage ;
			( (LayoutPanelWithSize) splitLayout.Panels[ 1 ] ).Percentage = 100f - newPercentage ;

			splitLayout.RedistributePercentages();

			ResizeFloatingObjectsWithSizeRecalc(Book.ActiveSheet);
		}

		public void SetViewSize(SizeF sheetSize)
		{
			Book.ViewSize = sheetSize;
		}

		/// <summary>
		/// Resizes floating objects (Charts, Treemaps), in proportion to the screen size.
		/// </summary>
		public void ResizeFloatingObjects(Sheet sheet)
		{
			SizeF controlSize = GetReportSize(sheet, Book.ViewSize);
			ResizeFloatingObjectsImpl(sheet, controlSize);
		}

		/// <summary>
		/// Does the same as ResizeFloatingObjects, but recalculates any objects that rely on size.
		/// </summary>
		private void ResizeFloatingObjectsWithSizeRecalc(Sheet sheet)
		{
			ResizeFloatingObjects(sheet);
			sheet.Layout.Controls.ForEachControl(null, null, null, null, tm => RebuildTreemap( tm ));
		}

		/// <summary>
		/// Returns the report size, based on the workbook window size and the number of visible slicers.
		/// </summary>
		private static SizeF GetReportSize(Sheet sheet, SizeF sheetSize)
		{
			int slicerCount = sheet.Slicers.Where(s => s.Visible).Count();
            SizeF controlSize;
			if (slicerCount == 0)
			{
				controlSize = sheetSize;
			}
			else
			{
				// ReportViewer bar will require vertical space if there are any slicers
				// Assumes 204 pixels is 1 vertical slicer row, and there are 55 vertical pixels per horizontal slicer row
				float viewerSpace = Math.Min((int)Math.Ceiling(slicerCount * 204f / sheetSize.Width), slicerCount) * 55f + 2f;
				controlSize = new SizeF (sheetSize.Width, sheetSize.Height - viewerSpace);
			}

			return controlSize;
		}

		/// <summary>
		/// Resizes floating objects (Charts, Treemaps), based on sheet layout size, in proportion to the screen size.
		/// </summary>
		/// <param name="sheet">Sheet to resize.</param>
		/// <param name="sheetSize">Usable size to build the report on, not including header bar, or slicers.</param>
		private void ResizeFloatingObjectsImpl(Sheet sheet, SizeF sheetSize)
		{
			if (sheet.Layout is SinglePanelLayout)
			{
				if (((SinglePanelLayout) sheet.Layout).Panel.Control is IFloatingObject floatingObj)
				{
					ResizeFloatingObject(floatingObj, sheetSize.Width, sheetSize.Height);
				}
			}
			else if (sheet.Layout is SplitPanelLayout)
			{
				SplitPanelLayout splitLayout = (SplitPanelLayout) sheet.Layout;

				for (int i = 0; i < splitLayout.Panels.Count; i++)
				{
					LayoutPanelWithSize panel = (LayoutPanelWithSize) splitLayout.Panels[i];
					IFloatingObject floatingObj = panel.Control as IFloatingObject;
					float percent = panel.Percentage;
					if (floatingObj != null)
					{
						if (splitLayout.SplitOrientation == Directions.Vertical)
						{
							// Vertical split
							ResizeFloatingObject(floatingObj, sheetSize.Width, sheetSize.Height * percent / 100f);
						}
						else
						{
							// Horizontal split
							ResizeFloatingObject(floatingObj, sheetSize.Width * percent / 100f, sheetSize.Height);
						}
					}
				}
			}
		}

		private void ResizeFloatingObject(IFloatingObject obj, float width, float height)
		{
			Web.Mvc.Model.Analytics.Book webBook = (Web.Mvc.Model.Analytics.Book) Book;
			// 5 units of padding are taken off first, then the size is converted from pixels to
			// points using the window's ratio.
			obj.Width = (width - 5f) / webBook.WebBook.WindowInfo.PointToPixelRatio;
			obj.Height = (height - 5f) / webBook.WebBook.WindowInfo.PointToPixelRatio;
		}

		/// <summary>
		/// Rebuild the Treemaps to fill the new dimensions defined by the floating objects resizing (ie the browser window size)
		/// </summary>
		private void RebuildTreemap( TalmeVio.Model.Treemap tm )
		{
			Web.Mvc.Model.Analytics.Book webBook = (Web.Mvc.Model.Analytics.Book) Book;

			TalmeVio.View.Treemaps.TreemapBuilder builder = new TalmeVio.View.Treemaps.TreemapBuilder(Book.Workbook, tm);
			Web.Mvc.Model.Treemap webTreemap = (Web.Mvc.Model.Treemap)tm;
			builder.CalculateLayout(webTreemap.NumericColumns, webTreemap.Rectangles, webBook.WebBook.WindowInfo.PointToPixelRatio);
		}

		void IBookController.ClearHighlights(TalmeVio.Model.SmallMultipleChart chart)
		{
			base.ClearHighlights(chart);
		}

		void IBookController.HighlightSeries(TalmeVio.Model.SmallMultipleChart chart, int[] indexes)
		{
			base.HighlightSeries(chart, indexes);
		}

		void IBookController.HighlightCategories(TalmeVio.Model.SmallMultipleChart chart, int[] indexes)
		{
			base.HighlightCategories(chart, indexes);
		}

		void IBookController.HighlightDataPoint(TalmeVio.Model.SmallMultipleChart chart, string seriesName, int dpIndex, bool clearExisting, bool removeIfDuplicate)
		{
			base.HighlightDataPoint(chart, seriesName, dpIndex, clearExisting, removeIfDuplicate);
		}

		void IBookController.HighlightArea(TalmeVio.Model.SmallMultipleChart chart, string areaName, bool toggle)
		{
			base.HighlightArea(chart, areaName, toggle);
		}
	}
}
