/*
 * Declares a picker that holds an access token and selected dashboard and tile view models, with a
 * SetTile method that takes a model Tile.
 */
using TalmeVio.Model.PowerBI;

namespace TalmeVio.ViewModel.Forms.PowerBI;

public interface IDashboardTilePicker : IForm
{
	string AccessToken { get; set; }
	TalmeVio.ViewModel.PowerBI.DashboardViewModel SelectedDashboard { get; set; }
	TalmeVio.ViewModel.PowerBI.TileViewModel SelectedTile { get; set; }

	void SetTile(Tile tile);
}
