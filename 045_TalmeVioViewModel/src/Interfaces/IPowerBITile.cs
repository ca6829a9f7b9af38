/*
 * Declares a Power BI data container that gets and sets a Tile.
 */
using TalmeVio.Model.PowerBI;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces
{
    public interface IPowerBITile : IPowerBIDataContainer
    {
        TalmeVio.Model.PowerBI.Tile Tile { get; set; }
    }
}
