using System;
using System.Linq;
using System.Collections.Generic;
using TalmeVio.Model;
using TalmeVio.Collections;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Controller
{
	/// <summary>
	/// Dashboard Controller
	///
	/// Contains all methods for controlling the dashboard.
	/// </summary>
	/// <remarks>
	/// This class deals with anything related to Dashboards.
	/// </remarks>
	public class DashboardController
	{
		#region Private
		/// <summary>
		/// The dashboard model object.
		/// </summary>
		protected Dashboard _dashboard;

		/// <summary>
		/// The Workbook Model
		/// </summary>
		private Workbook _book;

		/// <summary>
		/// The ReportLink Controller
		/// </summary>
		private ReportLinkController _linkCtrl;
		#endregion
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="T:TalmeVio.Controller.DashboardController"/> class.
		/// </summary>
		public DashboardController( Dashboard dashboard, Workbook book )
		{
			// The book is handed to the link controller so custom selection links can be refreshed
			// after each link change.
			_dashboard = dashboard;
			_book = book;
			_linkCtrl = new ReportLinkController( _book );
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Called when a new control is added to the dashboard, or an existing one's
		/// categories are changed.
		/// </summary>
		public void UpdateLinks()
		{
			DashboardItemCollection items = _dashboard.Items;

			// get all valid source controls and all valid destination controls, but skip when they are identical
			foreach ( DashboardItem srcctrl in items.Where( IsValidLinkSource ) )
			{
				foreach ( DashboardItem destctrl in items.Where( IsValidLinkDestination ) )
				{
					// A slicer list may drive itself, because each slicer inside it holds its own
					// report and the pair is then told apart by report guid.
					if ( !ReferenceEquals( srcctrl, destctrl ) || ( srcctrl.ContainedObject is DimensionSlicerList && destctrl.ContainedObject is DimensionSlicerList ) )
						DoItemLink( srcctrl, destctrl );
				}
			}
		}

		/// <summary>
		/// Repeaters may only be driven, never drive another item.
		/// </summary>
		private static bool IsValidLinkSource( DashboardItem item )
		{
			// repeaters are a special case - we don't want to link them as the source. Only the destination.
			if ( item.ContainedObject is Repeater )
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Every item may be driven; the filter for sources is the only one that excludes anything.
		/// </summary>
		private static bool IsValidLinkDestination( DashboardItem item )
		{
			return true;
		}

		#endregion

		#region Private Methods
		/// <summary>
		/// Does the item link.
		/// </summary>
		/// <param name="srcctrl">source dashboard control</param>
		/// <param name="destctrl">Destctrl.</param>
		private void DoItemLink( DashboardItem srcctrl, DashboardItem destctrl )
		{
			// Only dimensions on these axes of the source report are offered to the destination;
			// an empty array means the item drives nothing.
			var srcaxes = GetDrivingAxes( srcctrl );

			var ourLinkReports = GetLinkedReports( srcctrl ).ToArray();
			var destLinkReports = GetLinkedReports( destctrl ).ToArray();

			foreach ( var ourLinkRep in ourLinkReports )
			{
				foreach ( var destLinkRep in destLinkReports )
				{
					// Null reports are skipped on either side so a holder without a report cannot
					// break the whole pass.
					if ( ourLinkRep?.Report != null )
					{
						if ( destLinkRep?.Report != null )
						{
							foreach ( TalmeVio.Data.ReportDefinition.Axis ourRow in ourLinkRep.Report.Axes )
							{
								if ( srcaxes.Contains( ourRow.ID ) )
								{
									foreach ( Dimension d in ourRow.Dimensions )
									{
										// if dimension is present in rows/cols/pages then we do a full link
										// if present any other axis, then we do a custom link
										LinkToDimension( d, srcctrl, destctrl, ourLinkRep, destLinkRep );
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// A slicer list yields one linked report per slicer, a holder with children yields the
		/// children, otherwise the holder itself; an item with no holder yields nothing.
		/// </summary>
		private static IEnumerable<ILinkedReport> GetLinkedReports( DashboardItem item )
		{
			if ( item.ContainedObject is DimensionSlicerList list )
				return list.Slicers.Select( s => s.Slicer );

			var reportHolder = item.LinkedReport;

			if ( reportHolder == null )
				return Enumerable.Empty<ILinkedReport>();

			var childReports = reportHolder.ChildLinkedReports;

			if ( childReports.Any() )
				return childReports;

			return reportHolder.FromSingleItem();
		}

		/// <summary>
		/// Gets the driving axes of a rep,s used to determine which dimensions should be linked
		/// </summary>
		/// <param name="srcrep">Source report control</param>
		/// <returns>
		/// Which axis controls the source report, or grid
		/// </returns>
		private TalmeVio.Data.ReportDefinition.Axes[] GetDrivingAxes( DashboardItem srcrep )
		{
			// Slicers select members on their column axis, so only that axis drives other items.
			if ( srcrep.ContainedObject is DimensionSlicer ||
				srcrep.ContainedObject is DimensionSlicerList )
			{
				return new[] { TalmeVio.Data.ReportDefinition.Axes.Columns };
			}

			if ( srcrep.ContainedObject is SmallMultipleChart )
			{
				return new[] { TalmeVio.Data.ReportDefinition.Axes.Columns, TalmeVio.Data.ReportDefinition.Axes.Rows, TalmeVio.Data.ReportDefinition.Axes.Chapters, TalmeVio.Data.ReportDefinition.Axes.Sections, TalmeVio.Data.ReportDefinition.Axes.Pages };
			}

			if ( srcrep.ContainedObject is Treemap )
			{
				return new[] { TalmeVio.Data.ReportDefinition.Axes.Rows, TalmeVio.Data.ReportDefinition.Axes.Sections };
			}

			if ( srcrep.ContainedObject is Viewport )
			{
				return new[] { TalmeVio.Data.ReportDefinition.Axes.Columns, TalmeVio.Data.ReportDefinition.Axes.Rows };
			}

			if ( srcrep.ContainedObject is Repeater )
			{
				return new[] { TalmeVio.Data.ReportDefinition.Axes.Columns };
			}

			// Any other contained type returns an empty array and therefore never drives a link.
			return new TalmeVio.Data.ReportDefinition.Axes[0];
		}

		/// <summary>
		/// This routine does the full inter-dashboard control dimension (and reports) linking
		/// but then over-ridden by a custom link (if there is one to find)
		/// </summary>
		/// <param name="srcdim">Srcdim.</param>
		/// <param name="srcctrl">Srcctrl.</param>
		/// <param name="destctrl">Destctrl.</param>
		/// <param name="srcLnkReport">SRC lnk report.</param>
		/// <param name="destLnkReport">Dest lnk report.</param>
		private void LinkToDimension( Dimension srcdim, DashboardItem srcctrl, DashboardItem destctrl, ILinkedReport srcLnkReport, ILinkedReport destLnkReport )
		{
			// don't link to self
			if ( srcctrl.Guid == destctrl.Guid && !( srcctrl.ContainedObject is DimensionSlicerList ) || srcLnkReport.Guid == destLnkReport.Guid ) return;
			// only bother if we contain this dimension unless it's already automatically linked
			if ( !destLnkReport.Report.HasDimension( srcdim.UniqueName ) ) return;

			// The selection belonging to this dashboard is kept so an existing link is reused
			// rather than duplicated; if several match, the last one wins.
			var destDim = destLnkReport.Report.FindDimension( srcdim.UniqueName );
			DashboardSelectionItem linkitem = null;
			MemberSelection linkitemMS = null;
			DefaultMember defmem = null;

			foreach ( MemberSelection ms in destDim.MemberSelections )
			{
				DashboardSelectionItem dsi = ms.Item as DashboardSelectionItem;
				if ( dsi != null && dsi.Dashboard == _dashboard )
				{
					linkitem = dsi;
					linkitemMS = ms;
				}
				if ( ms.Item is DefaultMember )
				{
					defmem = ms.Item as DefaultMember;
				}
			}

			// The link is dropped when the items share no category, when the destination is a
			// slicer whose dimension sits on columns, when the source is a grid without active
			// cell tracking, or when two small multiple charts use the dimension on the same axis.
			if ( !srcctrl.AssignedCategories.Any( cats => destctrl.AssignedCategories.Contains( cats ) ) ||
				  ( ( destctrl.ContainedObject is DimensionSlicer && destDim.Dimensions.Axis.ID == TalmeVio.Data.ReportDefinition.Axes.Columns ) ||
						( ( srcLnkReport is Grid && !( (Grid) srcLnkReport ).ActiveCellTracking ) ||
						  ( destctrl.ContainedObject is SmallMultipleChart && srcctrl.ContainedObject is SmallMultipleChart &&
							 destDim.Dimensions.Axis.ID == srcdim.Dimensions.Axis.ID ) )
				  )
				)
			{
				// disable link if there is one already
				if ( linkitem != null )
				{
					// Only this source is detached; other controls may still be driving the same
					// selection.
					linkitem.RemoveDrivingControl( srcctrl );
					if ( !linkitem.HasDrivingControls )
					{
						// Once no control drives the selection it is removed, and a page dimension
						// left with no selections goes back to the slicer axis.
						destDim.MemberSelections.Remove( linkitemMS );
						if ( destDim.MemberSelections.Count == 0 && destLnkReport.Report.Axes[TalmeVio.Data.ReportDefinition.Axes.Pages].Dimensions.Contains( destDim ) )
							destDim.Move( TalmeVio.Data.ReportDefinition.Axes.Filters );
					}
				}
			}
			else
			{
				// A new link moves a slicer-axis dimension to pages so the driven selection takes
				// effect.
				if ( linkitem == null )
				{
					linkitem = new DashboardSelectionItem( _book, _dashboard, destctrl );
					if ( destDim.Dimensions.Axis.ID == TalmeVio.Data.ReportDefinition.Axes.Filters )
						destDim.Move( TalmeVio.Data.ReportDefinition.Axes.Pages );
					// When the chart's only selection is the default member, the link takes its
					// place instead of being added beside it.
					if ( defmem != null && destctrl.ContainedObject is SmallMultipleChart && destDim.MemberSelections.Count == 1 )
					{
						// Replace DefaultMember with the DashboardSelectionItem to give the SMC some initial
						// context when driving chart rows/columns.
						destDim.MemberSelections.FirstOrDefault( s => s.Item == defmem ).Item = linkitem;
					}
					else
					{
						MemberSelection newLink = new MemberSelection( linkitem,
							TalmeVio.Data.ReportDefinition.MemberSelectionType.Include, 0 );
						destDim.MemberSelections.Add( newLink );
					}
				}

				// Adding the source again on an existing link is expected to be harmless, since
				// this runs every time links are refreshed.
				linkitem.AddDrivingControl( srcctrl );

				// smc always requires at least one row/col to perform retrieves
				if ( destctrl.ContainedObject is SmallMultipleChart )
				{
					destLnkReport.Report.Axes[TalmeVio.Data.ReportDefinition.Axes.Columns].NonEmpty = true;
					// Small multiple charts need at least one row and column to retrieve, so both axes
					// are forced non-empty.
					destLnkReport.Report.Axes[TalmeVio.Data.ReportDefinition.Axes.Rows].NonEmpty = true;
				}
			}

			// Custom links run after the full link so they can override it.
			_linkCtrl.UpdateCustomSelectionLinks( destLnkReport );
		}

		/// <summary>
		/// Dispatches on runtime type; slicers are deliberately left untouched here, and unknown
		/// types get no defaults.
		/// </summary>
		public static void SetDefaults( IGuidObject item )
		{
			if ( item is DimensionSlicer ) { }
			else if ( item is Grid ) SetDefaults( (Grid)item );
			else if ( item is SmallMultipleChart ) SetDefaults( (SmallMultipleChart)item );
			else if ( item is Treemap ) SetDefaults( (Treemap)item );
			else if ( item is Repeater ) SetDefaults( (Repeater)item );
		}

		public static void SetDefaults( DimensionSlicer slicer )
		{
			slicer.ShowTitle = true;
			slicer.SlicerType = DimensionSlicer.DimensionSlicerType.ComboBox;
			slicer.ShowEnabledButton = true;
			slicer.ApplyInitialSelection = DimensionSlicer.InitialSelectionMode.OnPageSelection;
			slicer.InitialSelection = DimensionSlicer.InitialSelectionType.AllMembers;
			slicer.MultiSelect = true;
		}

		public static void SetDefaults( Treemap tm )
		{
			tm.ShowClearSelection = true;
		}

		public static void SetDefaults( Repeater rep )
		{
			RepeaterController.SetupDefaultAppearance( rep );
		}

		public static void SetDefaults( Grid grid )
		{
			grid.FiltersHidden = true;
			grid.HideColumnLabels = true;
			grid.MaintainFreezePanes = true;
			grid.FreezePane = true;
		}

		public static void SetDefaults( SmallMultipleChart smc )
		{
			smc.ChartAreasMinSize = new System.Drawing.SizeF( 50.0f, 50.0f );
			smc.ChartAreasMinSizeInPx = false;
			smc.ChartAreasMinSizePerChart = false;
		}

		/// <summary>
		/// Updates the a new dashboard that was duplicated.
		/// </summary>
		/// <param name="originalDash">Original dashboard.</param>
		public void UpdateNewDuplicatedDashboard( Dashboard originalDash, Dictionary<Guid, Guid> guidMap )
		{
			// Every new guid is recorded against the old one so later steps can translate
			// references; Add throws if a guid is already in the map.
			Guid guid = Guid.NewGuid();
			guidMap.Add( _dashboard.Guid, guid );
			_dashboard.Guid = guid;
			foreach ( var category in _dashboard.Categories )
			{
				guid = Guid.NewGuid();
				guidMap.Add( category.Guid, guid );
				category.Guid = guid;
			}
			// Items are found by the dashboard's new guid, so this lookup must come after the guid
			// is replaced.
			Worksheet worksheet = _book.Worksheets.FirstOrDefault( ws => ws.Dashboard?.Guid == _dashboard.Guid );
			foreach ( var item in _dashboard.Items )
			{
				if ( item.ContainedObject == null )
				{
					// Items without an object are resolved through the map, which must already
					// hold the item's guid, or the indexer throws.
					item.ContainedObject = worksheet.AllGuidObjects.First( obj => obj.Guid == guidMap[item.Guid] );
				}
				for ( int i = 0; i < item.AssignedCategories.Count; i++ )
				{

					// Category references are rewritten to the new guids assigned above.
					item.AssignedCategories[i] = guidMap[item.AssignedCategories[i]];
				}
			}
			foreach ( IDataSourcedObject ctrl in worksheet.AllGuidObjects.OfType<IDataSourcedObject>().Where( ds => ds.DataSourceType == DataSourceTypes.Cube ) )
			{
				// Every cube report on the sheet is walked so each dashboard selection points at
				// the copied dashboard.
				new DashboardSelectionItemUpdateIterator( ctrl.Report, _dashboard, originalDash, guidMap ).FindObjects( ReportObjectIterator.ObjectTypes.SelectionItem, true );
			}
		}

		private class DashboardSelectionItemUpdateIterator : ReportObjectIterator
		{
			private Dashboard _dash;
			private Dashboard _originalDashboard;
			private Dictionary<Guid, Guid> _guidMap;

			internal DashboardSelectionItemUpdateIterator( Report rep, Dashboard dash, Dashboard originalDashboard, Dictionary<Guid, Guid> guidMap ) : base( rep )
			{
				_dash = dash;
				_originalDashboard = originalDashboard;
				_guidMap = guidMap;
			}

			protected override void OnSelectionItem( SelectionItem item )
			{
				if ( item is DashboardSelectionItem dsi )
					UpdateDashboardSelectionItem( dsi );
			}

			protected override void OnDimension( Dimension dim )
			{
				foreach ( MemberSet ms in dim.MemberSets )
					foreach ( MemberSelection destMS in ms.MemberSelections )
					{
						if ( destMS.Item is DashboardSelectionItem dsi )
							UpdateDashboardSelectionItem( dsi );
					}
			}

			private void UpdateDashboardSelectionItem( DashboardSelectionItem dashSel )
			{
				// Drivers are read from the original dashboard and removed before the dashboard is
				// swapped, then re-added as their copies; reversing the order would look them up
				// in the wrong dashboard.
				dashSel.SetDashboardItem( _dash.Items[this._guidMap[dashSel.DashboardControlGuid]] );
				DashboardItem[] drivers = dashSel.DrivingReports.Select( r => _originalDashboard.Items[r.Guid] ).ToArray();
				foreach ( DashboardItem driving in drivers )
				{
					dashSel.RemoveDrivingControl( driving );
				}

				dashSel.Dashboard = _dash;
				foreach ( DashboardItem driving in drivers )
				{
					dashSel.AddDrivingControl( _dash.Items[_guidMap[driving.Guid]] );
				}
			}
		}
		#endregion
	}
}
