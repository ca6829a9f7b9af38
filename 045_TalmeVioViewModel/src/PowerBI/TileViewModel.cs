/*
 * Wraps a Tile as a display object for binding, exposing its ID and Title and turning the Refresh
 * command into a refresh request.
 */
using TalmeVio.Model.PowerBI;

namespace TalmeVio.ViewModel.PowerBI
{
   public class TileViewModel : DisplayObjectViewModel
   {
      /// <summary>
      /// The parameterless constructor leaves Refresh unset; only the context constructors create
      /// the command.
      /// </summary>
      public TileViewModel() { }
      
      public TileViewModel(ApplicationContext ctx) :base(ctx)
      {
         Refresh = new RelayCommand(_ => RefreshTile());
      }

      public TileViewModel(ApplicationContext ctx, Tile tile)
         : this(ctx)
      {
         Tile = tile;
      }


      private Tile _tile;
      public Tile Tile
      {
         set
         {
            if (_tile != value)
            {
               _tile = value;
               SetupDisplayObject();
               // Passing null raises a change for every property, so ID, Title and DisplayObject
               // all update after a new tile is set.
               OnPropertyChanged(null);
            }
         }
         get { return _tile; }
      }

      public override DisplayObject DisplayObject
      {
         get { return Tile; }
      }

      public string ID
      {
         get { return Tile == null ? null : Tile.TileID; }
      }

      public string Title
      {
         get { return Tile == null ? null : Tile.Title; }
      }

      public void RefreshTile()
      {
         OnRefreshRequested();
      }

      internal override void OnEdit()
      {
      }
   }
}
