/*
 * Edits a grid's report definition and lets the user save, open and share it as an xl3grid
 * published file, on disk, on the web repository or as a per-connection favourite. Commands set up
 * in the constructor drive the dialogs. Every load path ends in LoadReport, which replaces the
 * report XML, makes sure the connection is in the workbook, rebuilds the report and refreshes the
 * base view model. Grid-specific rules for selection editing, axis filter tooltips, master links
 * and the favourites list sit on top of ReportEditorViewModelBase, which owns the report view
 * model and the connection list.
 */
namespace TalmeVio.ViewModel.ReportDefinition
{
	using System;
	using System.Linq;
	using System.Collections.Generic;
	using TalmeVio.View;
	using TalmeVio.ViewModel;
	using TalmeVio.ViewModel.ViewModels.ReportDefinition;
	using TalmeVio.Model;
	using TalmeVio.Controller;
	using TalmeVio.View.Reports;
	using TalmeVio.ViewModel.Forms;
	using System.Collections.ObjectModel;
	using TalmeVio.Data.ReportDefinition;
	using System.IO;
	using TalmeVio.Repository;
	using System.Windows;
	using TalmeVio.Data;
	using System.ComponentModel;
	using TalmeVio.Model.PublishedFiles;
	using System.Security.Principal;
	using TalmeVio.Xml.Serialization;
	using System.Windows.Input;
	using TalmeVio.Extensions;

	public partial class GridEditorViewModel : ReportEditorViewModelBase
	{
		public override string HelpUrl
		{
			get
			{
				return "https://help.example/design-reports-14d0046e-8af3-4e48-b70f-3cbfd3a5aefa";
			}
		}

		/// <summary>
		/// Grid is assigned only after the base constructor has built the report view model.
		/// UpdateFavourites needs Connection, which reads the Report set by the base, so it must
		/// run after that.
		/// </summary>
		public GridEditorViewModel(ApplicationContext ctx, Grid grid)
			: base(ctx, grid.Report)
		{
			this.EditingObject = this.Grid = grid;
			this.Open = new RelayCommand(p => this.OnOpen());
			this.Save = new RelayCommand(p => this.OnSave());
			this.WebFavourites = new RelayCommand(p => this.OnWebFavourites(p));
			this.FavouriteSelected = new RelayCommand(p => this.OnFavouriteSelected(p));
			this.AddFavourite = new RelayCommand(p => this.OnAddFavourite(), p => this.CanAddFavourite());
			this.EditRowAxisFilter = new RelayCommand(p => this.OnEditRowAxisFilter());
			this.EditColumnAxisFilter = new RelayCommand(p => this.OnEditColumnAxisFilter());

			UpdateFavourites();

			// Re-raises SelectedHierarchy from the report view model, because this class exposes
			// its own SelectedHierarchy that is derived from it.
			Report.PropertyChanged += Report_PropertyChanged;
			this.UpdateSelectedHierarchies();
		}

        /// <summary>
        /// Runs from the base constructor before this constructor's body, so Grid is still unset
        /// here and must not be used.
        /// </summary>
        protected override ReportViewModel CreateReportViewModel(Data.ReportDefinition.Report report)
        {
            ReportViewModel newReportViewModel = base.CreateReportViewModel(report);
			if (newReportViewModel != null)
			{
				if (newReportViewModel.Unused != null)
				{
                    newReportViewModel.Unused.AllowMultiselect = true;
				}
			}
			return newReportViewModel;
        }

		/// <summary>
		/// Turns multiselect back on for the unused list after each report update, matching what
		/// CreateReportViewModel sets when the view model is created.
		/// </summary>
		internal override void OnReportUpdated()
		{
			base.OnReportUpdated();
			if(Report.Unused != null)
			{
				Report.Unused.AllowMultiselect = true;
			}
		}

		private void Report_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "SelectedHierarchy")
			{
				OnPropertyChanged("SelectedHierarchy");
			}
		}

		public void OnEditRowAxisFilter()
		{
			OnEditAxisFilter(Axes.Rows, "HasRowAxisFilter");
		}

		public void OnEditColumnAxisFilter()
		{
			OnEditAxisFilter(Axes.Columns, "HasColumnAxisFilter");
		}

		/// <summary>
		/// Keeps the report connection and the executed flag as they were before the base revert.
		/// It then rebuilds the report so its data matches the restored definition.
		/// </summary>
		public override void CancelEdit()
		{
			bool hasBeenExecuted = Grid.HasBeenExecuted;
			var con = Grid.Report.Connection;
			base.CancelEdit();
			Grid.Report.Connection = con;
			DataEngine.RebuildReport(Grid.Report);
			Grid.HasBeenExecuted = hasBeenExecuted;
		}

		/// <summary>
		/// Copies a non-empty MDX override onto the grid, then recomputes default selections and
		/// refreshes custom selection links for the accepted definition.
		/// </summary>
		public override void AcceptEdit()
		{
			base.AcceptEdit();

			if (!Grid.Report.MdxOverride.IsNullOrEmpty())
			{
				Grid.CustomMdx = Grid.Report.MdxOverride;
			}

			var ctrl = new GridController(DataEngine, Workbook, Grid);
			ctrl.SetupDefaultSelections(null);
			var lnkCtrl = new ReportLinkController(Workbook);
			lnkCtrl.UpdateCustomSelectionLinks(Grid);
		}

		public ICommand EditRowAxisFilter
		{
			get;
			set;
		}

		public ICommand EditColumnAxisFilter
		{
			get;
			set;
		}

		/// <summary>
		/// Reading this property also refreshes RowAxisToolTip with the axis operations text plus
		/// the edit prompt, so raising the property name refreshes both.
		/// </summary>
		public bool HasRowAxisFilter
		{
			get
			{
				string tooltipop;
				var axisHasExpressions = Grid.Report.AxisHasOperations(Axes.Rows, out tooltipop);
				RowAxisToolTip = tooltipop + "\n\n" + this.GetString("repEditAxisPrompt");
				return axisHasExpressions;
			}
		}

		/// <summary>
		/// True when restrictions are not applied in Excel. Otherwise it needs both the Menus
		/// permission and the edit-grid menu item not being hidden.
		/// </summary>
		public bool CanDesignGrid
		{
			get {
				return !Grid.ApplyRestrictionsInExcel || (Grid.Permissions.IsPermissionAllowed(GridPermissions.Menus) && !Grid.HideMenuItems.Contains("gridmnuEditGrid"));
			}
		}

		private string _rowAxisToolTip;

		public string RowAxisToolTip
		{
			get
			{
				return _rowAxisToolTip;
			}
			set
			{
				if (_rowAxisToolTip != value)
				{
					_rowAxisToolTip = value;
					OnPropertyChanged("RowAxisToolTip");
				}
			}
		}

		/// <summary>
		/// Like HasRowAxisFilter, reading this updates ColumnAxisToolTip as a side effect.
		/// </summary>
		public bool HasColumnAxisFilter
		{
			get
			{
				string tooltipop;
				var axisHasExpressions = Grid.Report.AxisHasOperations(Axes.Columns, out tooltipop);
				ColumnAxisToolTip = tooltipop + "\n\n" + this.GetString("repEditAxisPrompt");
				return axisHasExpressions;
			}
		}

		private string _columnAxisToolTip;

		public string ColumnAxisToolTip
		{
			get
			{
				return _columnAxisToolTip;
			}
			set
			{
				if(_columnAxisToolTip != value)
				{
					_columnAxisToolTip = value;
					OnPropertyChanged("ColumnAxisToolTip");
				}
			}
		}

		/// <summary>
		/// With the web option, the user is sent to the publish dialog and nothing is added to the
		/// local favourites. Otherwise an existing favourite with the same identity is replaced
		/// only after the user confirms, and the list is rebuilt.
		/// </summary>
		private void OnAddFavourite()
		{
			var name = "";
			var isWeb = false;
			if(this.ShowDialog<IPromptTextWithWebOption>(f => f.Prompt = this.GetString("AddFavoriteReport"), f => {
				name = f.Value;
				isWeb = f.WebClicked;
			}) == true)
			{
				if(isWeb)
				{
					this.ShowDialog<IPublishFile>(f =>
					{
						f.File = this.CreatePublishedGridFile(Grid, name);
					});
					return;
				}

				var pubGrid = CreatePublishedGridFile(Grid, name);
				if (Settings.FavouriteExists(pubGrid))
				{
					if (FormExtensions.MessageBox(this.GetString("publishGridOverwrite"), this.GetString("TalmeVio"), false, MessageBoxImage.None) != true)
					{
						return;
					}
					// The old entry is removed by report and publication name before the new one
					// is added, so the favourites do not end up with two entries of the same name.
					Settings.DeleteFavourite(pubGrid.Grid.Report, pubGrid.PublicationInfo.Name);
				}
				Settings.AddFavourite(pubGrid);

				UpdateFavourites();
			}
		}

		/// <summary>
		/// Favourites are disabled for pivot-definition connections.
		/// </summary>
		private bool CanAddFavourite()
		{
			if (Grid.Report.Connection.Type.IsPivotDefinition())
			{
				return false;
			}

			return true;
		}

		private void OnFavouriteSelected(object parm)
		{
			if (parm is PublishedGridViewModel pg)
			{
				LoadReport(pg.PublishedGrid);
			}
		}

		/// <summary>
		/// Opens a grid file (xl3grid) picked from disk and loads its report into the grid.
		/// </summary>
		private void OnOpen()
		{
			var file = "";
			if (this.ShowDialog<IFilePicker>(f => f.FileExtensions = new string[] { "TalmeVio Grid|*.xl3grid" }, f => file = f.Filename) == true)
			{
				var published = new PublishedGrid();
				using (new UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
				{
					published.LoadXml(file);
				}
				LoadReport(published);
			}
		}

		/// <summary>
		/// Picks a grid from the web repository (configured by the parameter when it is a
		/// RepositoryViewModel.Configuration) and loads its report into the grid.
		/// </summary>
		private void OnWebFavourites(object parm)
		{
			string xml = null;
			if (this.ShowDialog<IRepositoryBrowser>(f =>
				{
					f.ItemTypes = RepositoryItemTypes.Grid;
					if (parm is RepositoryViewModel.Configuration config) f.SetConfig(config);
				}, f => xml = f.Xml) == true && !string.IsNullOrEmpty(xml))
			{
				var published = new PublishedGrid();
				using (new UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
				{
					published.Xml = xml;
				}
				LoadReport(published);
			}
		}

		/// <summary>
		/// Copies the published grid's report into the edited grid, adds its connection to the
		/// workbook when missing, and rebuilds the report.
		/// </summary>
		public void LoadReport(PublishedGrid published)
		{
			using (new UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
			{
				Grid.Report.Xml = published.Grid.Report.Xml;
			}
			new WorkbookController(Workbook, DataEngine).CheckConnectionIsInWorkbook(Grid.Report, Grid.Report.Connection);
			DataEngine.RebuildReport(Grid.Report);
			OnReportUpdated();
		}

		public ICommand WebFavourites
		{
			get;
			set;
		}

		public ICommand FavouriteSelected
		{
			get;
			set;
		}


		public ICommand AddFavourite
		{
			get;
			set;
		}

		/// <summary>
		/// Builds a new collection on each call so the Favourites setter raises a change. It holds
		/// only PublishedGrid entries stored under the current connection's key, and it is empty
		/// when there is no connection or no entry.
		/// </summary>
		private void UpdateFavourites()
		{
			Favourites = new ObservableCollection<ViewModelBase>();
			if (Connection != null && _ctx.Settings.Favourites.TryGetValue(Connection.Connection.GetConnectionKey(), out List<PublishedFile> fl))
			{
				Favourites.AddRange(fl.OfType<PublishedGrid>().Select(f => new PublishedGridViewModel(_ctx, f)));
			}
		}

		private ObservableCollection<ViewModelBase> _favourites;

		public ObservableCollection<ViewModelBase> Favourites
		{
			get
			{
				return _favourites;
			}
			set
			{
				if (_favourites != value)
				{
					_favourites = value;
					OnPropertyChanged("Favourites");
				}
			}
		}

		/// <summary>
		/// True when any link targeting this grid comes from a dimension slicer in the workbook.
		/// </summary>
		private bool GridHasSlicerSelections(Grid grid)
		{
			return Workbook.ReportLinks.Where(link => link.DestinationID == grid.Guid).Any(link => IsSlicerDriving(link, Workbook));
		}

		private bool IsSlicerDriving(ReportObjectLink link, Workbook workbook)
		{
			return workbook.FindDimensionSlicer(link.SourceID) != null;
		}

		/// <summary>
		/// Warns before saving when slicers drive the grid and stops unless the user confirms. The
		/// publication name is the file name without its extension, so Sales.xl3grid is published
		/// as Sales.
		/// </summary>
		private void OnSave()
		{
			if (GridHasSlicerSelections(this.Grid))
			{
				if(FormExtensions.MessageBox(this.GetString("publishGridHasSlicerSelections"), null, false, MessageBoxImage.Asterisk) != true)
				{
					return;
				}
			}
			var file = "";
			if (this.ShowDialog<IFilePicker>(f => {
				f.ForWriting = true;
				f.FileExtensions = new string[] { "TalmeVio Grid|*.xl3grid" };
			}, f => file = f.Filename) == true)
			{
				var name = Path.GetFileNameWithoutExtension(file);
				this.CreatePublishedGridFile(Grid, name).SaveXml(file);
			}
		}

		/// <summary>
		/// The grid is cloned and its report connection is updated on the workbook. Calculations
		/// are looked up by the edited grid's connection. The publication is stamped with the local
		/// time and the current Windows account name.
		/// </summary>
		public PublishedGrid CreatePublishedGridFile(Grid oGrid, string strName)
		{
			var result = new PublishedGrid();
			var workbook = Workbook;
			result.Grid = oGrid.Clone(DataEngine, workbook);
			workbook.UpdateConnection(result.Grid.Report);
			result.Calculations = workbook.SessionCalculations[Grid.Report.Connection];
			result.PublicationInfo = new PublishInfo();
		
			result.PublicationInfo.Name = strName;
			result.PublicationInfo.DatePublished = DateTime.Now;
			result.PublicationInfo.PublishedBy = WindowsIdentity.GetCurrent().Name;
			return result;
		}

		/// <summary>
		/// Runs when the base connection setter changes the connection, so the favourites list
		/// follows the new connection.
		/// </summary>
		protected override void OnConnectionChanged()
		{
			UpdateFavourites();
		}

		private void Ctrl_ConnectionAdded(object sender, EventArgs<Data.Connection> e)
		{
			DependencyInjection.OnUiHookEvent(this, "OnConnectionAdded", new object[] { e.Data });
		}

		/// <summary>
		/// Same as the base: after a move with no target hierarchy, no dimension is selected.
		/// </summary>
		protected override bool AllowDimensionSelectedOnEmptyHierarchy
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// The edit permission depends on where the hierarchy sits. Columns need ColumnMembers,
		/// Rows need RowMembers, and any other axis needs SlicerMembers. The permission is checked
		/// only when restrictions apply in Excel; otherwise selections are always editable.
		/// </summary>
		protected override void ConfigureHierarchyViewModel(HierarchyViewModel hVM)
		{
			base.ConfigureHierarchyViewModel(hVM);

			hVM.ShowMemberPropertiesTab = true;
			hVM.GroupPropertiesByName = Grid.MemberPropertyGroupByName;

			var axis = Report.Report.WhichAxis(hVM.Hierarchy.UniqueName);

			GridPermissions editPerm;
			switch (axis)
			{
				case Axes.Columns:
					editPerm = GridPermissions.ColumnMembers;
					break;
				case Axes.Rows:
					editPerm = GridPermissions.RowMembers;
					break;
				default:
					editPerm = GridPermissions.SlicerMembers;
					break;
			}

			if (Grid.ApplyRestrictionsInExcel)
			{
				hVM.CanEditSelections = Grid.Permissions.IsPermissionAllowed(editPerm);
			}
			else
			{
				hVM.CanEditSelections = true;
			}
		}

		public Grid Grid
		{
			get;
			private set;
		}

		/// <summary>
		/// Matches the report's selected hierarchy by unique name among the filter, column and row
		/// children. It is null when nothing is selected or the hierarchy is on another axis.
		/// </summary>
		public OlapNodeViewModel SelectedHierarchy
		{
			get
			{
				return SelectedHierarchies.FirstOrDefault(h => h.UniqueName == Report.SelectedHierarchy?.Hierarchy.UniqueName);
			}
		}

		/// <summary>
		/// HasMasterReportLink depends on the selected hierarchy, so it is re-raised here.
		/// </summary>
		protected override void OnSelectedHierarchyChanged()
		{
			base.OnSelectedHierarchyChanged();
			OnPropertyChanged("HasMasterReportLink");
		}

		/// <summary>
		/// True only when some ReportLink into this grid has a Master dimension link for the
		/// selected hierarchy's unique name.
		/// </summary>
		public bool HasMasterReportLink
		{
			get
			{
				if(SelectedHierarchy == null)
				{
					return false;
				}

				return Workbook.ReportLinks.OfType<ReportLink>()
					.Where(link => link.DestinationID == Grid.Guid)
					.SelectMany(link => link.DimensionLinks)
					.Any(dl => dl.UniqueName == SelectedHierarchy.UniqueName && 
						dl.LinkType == ReportObjectLinkItemType.Master);
			}
		}

		public ICommand Open
		{
			get;
			set;
		}

		public ICommand Save
		{
			get;
			set;
		}
	}
}
