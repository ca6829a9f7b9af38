/*
 * Lists the user's dashboards, or the tiles of a chosen dashboard, from the Power BI REST API for
 * a picker. A new AccessToken in the base class triggers AccessTokenSet, which fetches the
 * dashboards sorted by name. Choosing a dashboard starts a tile fetch for it. PickMode decides
 * whether the selected dashboard or the selected tile is the object whose filters and outputs the
 * base edits. SetDashboard and SetTile preselect an existing object and load its filters and
 * outputs into the edit lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalmeVio.Model.PowerBI;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.PowerBI
{
	public class DashboardsViewModel : DisplayObjectCollectionViewModel
	{
		private List<DashboardViewModel> _dashboards;
		public DashboardViewModel _selectedDashboard;
		private List<TileViewModel> _tiles;
		public TileViewModel _selectedTile;


		public DashboardsViewModel() { }
		
		public DashboardsViewModel(ApplicationContext ctx, PickModes pickMode)
			: base(ctx)
		{
			PickMode = pickMode;
		}

		/// <summary>
		/// This is async void to match the base's void signature, so the token setter returns
		/// before the dashboards arrive.
		/// </summary>
		protected override async void AccessTokenSet()
		{
			// A failed request or an unreadable reply is shown rather than dropped.
			try
			{
				await UpdateDashboards();
			}
			catch (Exception ex)
			{
				FormExtensions.MessageBox(ex);
			}
		}

		public enum PickModes { Dashboard, Tile }
		public PickModes PickMode { set; get; }

		// Get dashboards and the tiles on a Dashboard
		private async Task UpdateDashboards()
		{
			// A fresh list replaces the old one in a single assignment, so the bound view sees one
			// change.
			List<DashboardViewModel> newDashes = new List<DashboardViewModel>();

			var request = WebRequest.Create("https://api.powerbi.com/v1.0/myorg/dashboards");
			request.Method = "GET";
			request.ContentLength = 0;
			// The token is sent as a bearer header. A rejected request makes GetResponseAsync
			// throw, and AccessTokenSet reports it.
			request.Headers.Add("Authorization", String.Format("Bearer {0}", AccessToken));


			// The whole body is read, then deserialised into PBIDashboards. Its value array is
			// ordered by display name, ignoring case in the current culture, so "beta" sorts
			// before "Charlie".
			using (var response = await request.GetResponseAsync())
			using (var stream = response.GetResponseStream())
			using (var reader = new StreamReader(stream))
			foreach (PBIDashboard dash in JsonConvert.DeserializeObject<PBIDashboards>(reader.ReadToEnd()).value.OrderBy(d => d.displayName, StringComparer.CurrentCultureIgnoreCase))
			{
				// Made with the parameterless constructor, so these view models have no context
				// and no Refresh command.
				newDashes.Add(
					new DashboardViewModel
					{
						Dashboard = new Dashboard
						{
							DashboardID = dash.id,
							DisplayName = dash.displayName,
							IsReadOnly = dash.isReadOnly,
							EmbedUrl = dash.embedUrl
						}
					});
			}

			Dashboards = newDashes;

			// The first dashboard is picked only when nothing is selected yet, so a choice made
			// earlier through SetDashboard survives. An empty reply leaves the selection null.
			// Setting a selection starts a tile fetch.
			if (ShowDisplayObjectPicker && SelectedDashboard == null)
				SelectedDashboard = Dashboards.FirstOrDefault();
		}

		private async Task UpdateTiles()
		{
			// Keeps the dashboard the request is for, so the reply can be checked against a later
			// selection.
			if (SelectedDashboard == null) return;
			var dashboard = SelectedDashboard;

			List<TileViewModel> newTiles = new List<TileViewModel>();
			var request = WebRequest.Create("https://api.powerbi.com/v1.0/myorg/dashboards/" + dashboard.ID + "/tiles");
			request.Method = "GET";
			request.ContentLength = 0;
			request.Headers.Add("Authorization", String.Format("Bearer {0}", AccessToken));

			using (var response = await request.GetResponseAsync())
			using (var stream = response.GetResponseStream())
			using (var reader = new StreamReader(stream))
			foreach (PBITile tile in JsonConvert.DeserializeObject<PBITiles>(reader.ReadToEnd()).value.OrderBy(t => t.title, StringComparer.CurrentCultureIgnoreCase))
			{
				newTiles.Add(
				   new TileViewModel
				   {
					   Tile = new Tile
					   {
						   DashboardID = dashboard.ID,
						   TileID = tile.id,
						   Title = tile.title,
						   EmbedUrl = tile.embedUrl,
						   RowSpan = tile.rowSpan,
						   ColSpan = tile.colSpan,
						   ReportID = tile.reportId,
						   DataSetID = tile.datasetId
					   }
				   });
			}

			// Example: pick A, then B. If A's tiles arrive after B was chosen, they are dropped
			// here and do not overwrite B's tiles.
			if (SelectedDashboard != dashboard) return;
			Tiles = newTiles;
			// Replaces any earlier tile choice with the first tile, or with null when the
			// dashboard has no tiles.
			SelectedTile = Tiles.FirstOrDefault();
		}

		public List<DashboardViewModel> Dashboards
		{
			set
			{
				if (Dashboards != value)
				{
					_dashboards = value;
					OnPropertyChanged("Dashboards");
				}
			}
			get { return _dashboards; }
		}


		public DashboardViewModel SelectedDashboard
		{
			set
			{
				if (SelectedDashboard != value)
				{
					_selectedDashboard = value;
					OnPropertyChanged("SelectedDashboard");
					// Not awaited, so the setter returns before the tiles arrive.
					UpdateTiles();
				}
			}
			get { return _selectedDashboard; }
		}

		public List<TileViewModel> Tiles
		{
			set
			{
				if (Tiles != value)
				{
					_tiles = value;
					OnPropertyChanged("Tiles");
				}
			}
			get { return _tiles; }
		}

		public TileViewModel SelectedTile
		{
			set
			{
				if (SelectedTile != value)
				{
					_selectedTile = value;
					OnPropertyChanged("SelectedTile");
				}
			}
			get { return _selectedTile; }
		}

		public void SetDashboard(Dashboard dashboard)
		{
			// The new view model wraps the given dashboard rather than an entry from Dashboards.
			// Because a selection now exists, a later dashboard load keeps it. Selecting it also
			// starts a tile fetch.
			SelectedDashboard = new DashboardViewModel(Context, dashboard);
			// Loads this dashboard's filters and outputs into the base's edit lists.
			SetDisplayObject(dashboard);
		}

		public void SetTile(Tile tile)
		{
			SelectedTile = new TileViewModel(Context, tile);
			SetDisplayObject(tile);
		}

		protected override DisplayObjectViewModel DisplayObjectVm
		{
			// The cast gives both branches of the conditional a common type.
			get { return PickMode == PickModes.Dashboard ? (DisplayObjectViewModel)SelectedDashboard : SelectedTile; }
		}
	}
}
