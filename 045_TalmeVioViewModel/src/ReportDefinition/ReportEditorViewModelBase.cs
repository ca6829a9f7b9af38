/*
 * Shared base for report editors. It builds the report view model, keeps the workbook's connection
 * list, and tracks which hierarchy is selected. Moving hierarchies, switching cubes and setting
 * Connection all end in a rebuild or refresh, then virtual hooks (OnConnectionChanged,
 * OnAxisUpdated, OnSelectedHierarchyChanged, ConfigureHierarchyViewModel) let subclasses react.
 * DimensionSelected keeps one selection across the axis lists by clearing the selected item on
 * every other axis.
 */
using TalmeVio.View;
using System.Collections.Generic;
namespace TalmeVio.ViewModel.ReportDefinition
{
	using System.Collections.ObjectModel;
	using System.Linq;
	using System;
    using System.ComponentModel;
	using TalmeVio.Data;
	using TalmeVio.Data.ReportDefinition;
	using TalmeVio.View.DataView;
	using TalmeVio.Model;
	using TalmeVio.ViewModel.Forms;
	using TalmeVio.Model.PublishedFiles;
    using TalmeVio.ViewModel.ViewModels.ReportDefinition;
    using System.Windows.Input;
	using TalmeVio.Extensions;

	public partial class ReportEditorViewModelBase : SerialisableObjectViewModelBase
	{
		public ReportEditorViewModelBase(ApplicationContext ctx, IDataSourcedObject sourceObj) : this(ctx, sourceObj.Report)
		{
			ReportContext = new ReportContext() { Container = sourceObj };
		}

		/// <summary>
		/// CreateReportViewModel is virtual and is called before any subclass constructor body
		/// runs. Each workbook connection is wrapped as a multidimensional connection view model.
		/// </summary>
		public ReportEditorViewModelBase(ApplicationContext ctx, Report report) : base(ctx)
		{
			Report = CreateReportViewModel(report);
			New = new RelayCommand((_) => OnNew());

			Connections = new ObservableCollection<ConnectionViewModelBase>(ctx.Workbook.Connections.Select(c => new MultiDimensionalConnectionViewModel(ctx, c)));

			ClearDrills = new RelayCommand((_) => OnClearDrills());
			SwitchCube = new RelayCommand(_ => OnSwitchCube(), _ => CanSwitchCube());
		}

		/// <summary>
		/// Starts the report again: a fresh default report on the same connection replaces the
		/// definition, and the report is rebuilt.
		/// </summary>
		internal virtual void OnNew()
		{
			Report.ApplyViewToReport(DataEngine.BuildReport(Report.Report.Connection, false));
			Workbook.UpdateConnection(Report.Report);
			DataEngine.RebuildReport(Report.Report);
			OnReportUpdated();
		}

		protected virtual ReportViewModel CreateReportViewModel(Report report)
		{
			return new ReportViewModel(Context, report);
		}

		public ObservableCollection<ConnectionViewModelBase> Connections
		{
			get;
			set;
		}

		public ICommand New
		{
			get;
			set;
		}

		/// <summary>
		/// Clears the selected hierarchy and adds the report's connection to the list when no entry
		/// matches it. Passing null to OnPropertyChanged signals that every property changed.
		/// </summary>
		internal virtual void OnReportUpdated()
		{
			Report.ReportUpdated();
			Report.SelectedHierarchy = null;

			if (this.Connection == null)
			{
				this.Connections.Add(new MultiDimensionalConnectionViewModel(this._ctx, Report.Report.Connection));
			}

			this.OnPropertyChanged(null);
		}

		protected virtual void OnConnectionChanged()
		{

		}

		/// <summary>
		/// An entry matches only when it is the same connection object and has the same Id. The
		/// setter ignores null, then assigns, calls the hook, rebuilds and refreshes, in that
		/// order.
		/// </summary>
		public ConnectionViewModelBase Connection
		{
			get
			{
				
				return this.Connections.FirstOrDefault(c => (Connection)c.Connection == this.Report.Connection && ((Connection)c.Connection).Id == this.Report.Connection.Id);
			}
			set
			{
				if (value != null)
				{
					Report.Report.Connection = value.Connection as Connection;
					OnConnectionChanged();
					DataEngine.RebuildReport(Report.Report);
					OnReportUpdated();
				}
			}
		}

		public ReportViewModel Report
		{
			get;
			private set;
		}

		public ReportContext ReportContext
		{
			get;
			set;
		}

		/// <summary>
		/// After a move, the moved hierarchy is selected only when the user setting is on and a
		/// target name exists, unless a subclass allows an empty name.
		/// </summary>
		public void OnMoveHierarchies(AxisViewModel.MoveObjectsEventArgs e)
		{
			string targetName;
			this.MoveHierarchiesImpl(e, out targetName);
			this.UpdateSelectedHierarchies();
			if (AllowDimensionSelectedOnEmptyHierarchy || !targetName.IsNullOrEmpty())
			{
				if(ShowHierarchyAfterMove)
				{
					DimensionSelected(targetName);
				}
			}
		}

		protected virtual bool AllowDimensionSelectedOnEmptyHierarchy
		{
			get
			{
				return false;
			}
		}

		private bool ShowHierarchyAfterMove
		{
			get
			{
				return Context.Settings.ShowHierarchyAfterMove;
			}
		}

		/// <summary>
		/// Does nothing when no hierarchies or named sets are given. Each axis the move changed has
		/// its children refreshed and OnAxisUpdated called. hierarchy is the first moved name when
		/// the target is one of the seven listed axes; for example, moving [Date].[Year] and
		/// [Product] to Rows gives [Date].[Year]. Any other target leaves it null.
		/// </summary>
		protected void MoveHierarchiesImpl(AxisViewModel.MoveObjectsEventArgs e, out string hierarchy)
		{
			hierarchy = null;
			if (e.HierarchyUniqueNames.Count == 0 && e.NamedSets.Count == 0)
			{
				return;
			}
			var axes = AxisViewModel.MoveObjects(e, DataEngine, Report.Report);
			if (axes.Any())
			{
				foreach (var axis in axes)
				{
					switch (axis)
					{
						case Axes.Filters:
							Report.Filters.UpdateChildren();
							break;
						case Axes.Columns:
							Report.Columns.UpdateChildren();
							break;
						case Axes.Rows:
							Report.Rows.UpdateChildren();
							break;
						case Axes.Chapters:
							Report.Chapters.UpdateChildren();
							break;
						case Axes.Pages:
							Report.Pages.UpdateChildren();
							break;
						case Axes.Sections:
							Report.Sections.UpdateChildren();
							break;
						case Axes.Axis5:
							Report.Axis5.UpdateChildren();
							break;
					}
					OnAxisUpdated(axis);
				}

				switch (e.TargetAxis)
				{
					case Axes.Filters:
					case Axes.Columns:
					case Axes.Rows:
					case Axes.Chapters:
					case Axes.Sections:
					case Axes.Pages:
					case Axes.Axis5:
						hierarchy = e.HierarchyUniqueNames.FirstOrDefault();
						break;
				}
			}
		}

		internal virtual void OnAxisUpdated(Axes axis)
		{

		}

		/// <summary>
		/// Blocks nested calls while a selection is being applied; the finally block resets it even
		/// on early return or exception.
		/// </summary>
		private bool _dimensionBeingSelected = false;
		/// <summary>
		/// A dimension node is resolved to the hierarchy named by its XL3_DEFAULT_HIERARCHY
		/// property before selection.
		/// </summary>
		public void DimensionSelected(OlapNodeViewModel node)
		{
			var dim = node?.UniqueName;
			if (node != null && node.Type == OlapObjectType.Dimension)
			{
				dim = _ctx.DataEngine.GetDimProp(this.Report.Report.Connection, node.UniqueName, "XL3_DEFAULT_HIERARCHY");
			}
			DimensionSelected(dim);
		}

		/// <summary>
		/// A hierarchy gets a configured HierarchyViewModel, and re-selecting the current one
		/// returns early. A named set selects no hierarchy but keeps its axis. For any other name,
		/// axis stays Unused, so all seven axis selections below are cleared.
		/// </summary>
		public void DimensionSelected(string dim)
		{
			if(_dimensionBeingSelected)
			{
				return;
			}

			try
			{
				_dimensionBeingSelected = true;
				var axis = Axes.Unused;
				Dimension d = null;
				Axis setAxis = null;
				var r = Report.Report;
				if (dim != null && r.TryFindDimension(dim, out d))
				{
					if (d.UniqueName == Report.SelectedHierarchy?.Hierarchy?.UniqueName)
					{
						return;
					}

					var hVM = new HierarchyViewModel()
					{
						Connection = r.Connection,
						Report = r,
						ReportContext = ReportContext,
						Hierarchy = d
					};
					ConfigureHierarchyViewModel(hVM);
					axis = r.WhichAxis(d.UniqueName);
					Report.SelectedHierarchy = hVM;
				}
				else if (dim != null && r.TryFindSet(dim, out setAxis, out d))
				{
					axis = setAxis.ID;
					Report.SelectedHierarchy = null;
				}
				else
				{
					Report.SelectedHierarchy = null;
				}
				if (axis != Axes.Rows)
				{
					Report.Rows.SelectedItem = null;
				}

				if (axis != Axes.Columns)
				{
					Report.Columns.SelectedItem = null;
				}

				if (axis != Axes.Filters)
				{
					Report.Filters.SelectedItem = null;
				}
				if (axis != Axes.Chapters)
				{
					Report.Chapters.SelectedItem = null;
				}

				if (axis != Axes.Sections)
				{
					Report.Sections.SelectedItem = null;
				}

				if (axis != Axes.Pages)
				{
					Report.Pages.SelectedItem = null;
				}

				if (axis != Axes.Axis5)
				{
					Report.Axis5.SelectedItem = null;
				}
				OnSelectedHierarchyChanged();
			}
			finally
			{
				_dimensionBeingSelected = false;
			}		
		}

		protected virtual void OnSelectedHierarchyChanged()
		{

		}

		public override void AcceptEdit()
		{
			base.AcceptEdit();
			Report.AcceptEdit();
		}

		protected virtual void ConfigureHierarchyViewModel(HierarchyViewModel hVM)
		{
			// Defaults that subclasses extend: measure groups follow the report, selections are
			// editable, and the member properties tab is hidden.
			hVM.SetVisibleMeasureGroups(Report.VisibleMeasureGroups);
			hVM.CanEditSelections = true;
			hVM.ShowMemberPropertiesTab = false;		
		}

		/// <summary>
		/// The property is raised only when the editor is accepted, so its getter and any tooltip
		/// it refreshes are re-read.
		/// </summary>
		protected void OnEditAxisFilter(Axes axis, string propertyName)
		{
			if (this.ShowDialog<IReportAxisEditor>(f => f.SetupForm(this.Report.Report, this.Report.Report.Axes[axis])) == true)
			{
				OnPropertyChanged(propertyName);
			}
		}

		/// <summary>
		/// Holds a lazy Union query over the filter, column and row children. It re-evaluates on
		/// each enumeration and drops duplicates by default equality.
		/// </summary>
		public virtual void UpdateSelectedHierarchies()
		{
			this.SelectedHierarchies = this.Report.Filters.Children.Union(this.Report.Columns.Children.Union(this.Report.Rows.Children));
		}

		private IEnumerable<OlapNodeViewModel> _selectedHierarchies;

		public IEnumerable<OlapNodeViewModel> SelectedHierarchies
		{
			get
			{
				return this._selectedHierarchies;
			}
			set
			{
				if(_selectedHierarchies != value)
				{
					_selectedHierarchies = value;
					OnPropertyChanged(nameof(SelectedHierarchies));
				}
			}
		}

		protected virtual void OnClearDrills()
		{
			Report.Report.ClearDrills();
		}

		public ICommand ClearDrills
		{
			get;
			set;
		}

		public ICommand SwitchCube
		{
			get;
			private set;
		}

		/// <summary>
		/// The picker starts from the current connection. An equal connection already in the list
		/// is reused, otherwise a new entry is added. Assigning Connection then rebuilds the
		/// report. The dialog result is returned unchanged.
		/// </summary>
		private bool? OnSwitchCube()
		{
			Connection newConn = null;
			var r = this.ShowDialog<ICubePicker>((f) =>
			{
				f.SetOlapContext((Connection)Connection.Connection, false);
			}, (f) =>
			{
				newConn = f.SelectedConnection;
			});
			if(r == true && newConn != null)
			{
				var conn = this.Connections.FirstOrDefault(c => c.Connection.Equals(newConn));
				if(conn == null)
				{
					conn = new MultiDimensionalConnectionViewModel(this.Context, newConn);
					this.Connections.Add(conn);
				}				
				Connection = conn;
			}
			return r;
		}

		/// <summary>
		/// False when there is no current connection or it is not multidimensional.
		/// </summary>
		private bool CanSwitchCube()
		{
			return this.Connection is MultiDimensionalConnectionViewModel;
		}
	}
}
