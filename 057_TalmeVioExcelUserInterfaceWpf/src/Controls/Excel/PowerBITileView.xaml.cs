using TalmeVio.Model.PowerBI;
using TalmeVio.View;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.PowerBI;
using TalmeVio.ViewModel.Interfaces;
using Newtonsoft.Json;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// Interaction logic for PowerBITileView.xaml
    /// </summary>
    public partial class PowerBITileView : PowerBIViewBase
    {
        public PowerBITileView()
        {
            InitializeComponent();
            webBrowser.LoadCompleted += WebBrowser_LoadCompleted;
            // A default view model exists from construction, so Tile can be set before any binding
            // is made.
            DataContext = new TileViewModel();
        }

        protected override void RefreshView()
        {
            RefreshTile();
        }

        public TileViewModel TileViewModel => DataContext as TileViewModel;

        public Tile Tile
        {
            get => TileViewModel?.Tile;
            set
            {
                // Assigning the same tile again does not reload the browser.
                if (TileViewModel != null && TileViewModel.Tile != value)
                {
                    TileViewModel.Tile = value;
                    RefreshTile();
                }
            }
        }

        public override TalmeVio.Model.IFloatingObject FloatingObject => Tile;

        /// <summary>
        /// Refreshes the PowerBI Tile
        /// </summary>
        public void RefreshTile()
        {
            // Nothing renders until both a tile and an access token are present; callers must
            // refresh again once the token arrives.
            if (Tile != null && AccessToken != null)
            {
                ShowEmbedTile();

                //setup the refresh formula as the object is pretty 'transparent' to the add-in
                TileViewModel.Workbook.SetRefreshFormula("powerbitile", Tile);
            }
        }

        private void ShowEmbedTile()
        {
            //Notify this USER INTERACTION
            FormExtensions.OnUserInteractionOccurred();

            //Microsoft need valid url to allow iframe insterstitial. However,
            //no need of real content, as the tile is rendered by script once the page has loaded
            webBrowser.Navigate("https://www.tilehost.example/html/PowerBITileHost.html");
        }

        /// <summary>
        /// The base class uses this browser for shared embedding behaviour.
        /// </summary>
        protected override WebBrowser WebBrowser => webBrowser;

        private void WebBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            // Only a load of the host page triggers the script call, so other navigations in the
            // same browser never call loadPowerBITile.
            if (e.Uri.Scheme == "https" &&
                e.Uri.Host == "www.tilehost.example" &&
                e.Uri.LocalPath == "/html/PowerBITileHost.html")
            {
                //get the filters from the underlying PBI Model
                //these are described as 'FILTERS' is used to filter specific (related) tables in the report
                //but we don't have user interface in Excel to set these up, so no filter will be supplied.
                PowerBIBuilder builder = new PowerBIBuilder(Tile);
                // Filters and options are passed to the script as JSON strings, not as objects.
                string jsonfilters = JsonConvert.SerializeObject(builder.GetFilters());

                string jsonOptions = JsonConvert.SerializeObject(builder.GetEmbedOptions());

                // invoke JAVASCRIPT that Renders/Clears the iframe (based on the URL supplied)
                webBrowser.InvokeScript("loadPowerBITile", new object[] { Tile.EmbedUrl, AccessToken, jsonfilters, jsonOptions});
            }
        }
    }
}
