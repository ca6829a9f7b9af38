/*
 * Lets the user stage deletions and renames of saved favourites, grouped by connection key, and
 * commits them only in AcceptEdit. Staged changes sit in side collections, so the settings'
 * favourites stay unchanged until then. Each staging call rebuilds FavouritesTree. The tree maps
 * one item per non-empty group to a name-to-date list that hides deleted files and shows pending
 * names. The connection for each group is taken from that group's first file.
 */
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Resources;

namespace TalmeVio.ViewModel.ViewModels
{
    public class ManageFavouritesViewModel : ViewModelBase
    {
        /// <summary>
        /// This is the settings' own dictionary, not a copy, so AcceptEdit's changes land directly
        /// in the saved settings.
        /// </summary>
        private readonly Dictionary<string, List<PublishedFile>> _favourites;
        /// <summary>
        /// Deletions and renames wait here until AcceptEdit; if it is never called, the settings
        /// are left untouched.
        /// </summary>
        private readonly List<PublishedFile> _deletedItems;
        private readonly Dictionary<PublishedFile, string> _renamedItems;

        public override string HelpUrl => "https://help.example/manage-favorites";

        public ManageFavouritesViewModel(ApplicationContext ctx) : base(ctx)
        {
            _favourites = ctx.Settings.Favourites;
            _deletedItems = new List<PublishedFile>();
            _renamedItems = new Dictionary<PublishedFile, string>();
            FavouritesTree = new Dictionary<FavouriteTreeItem, Dictionary<string, string>>();

            UpdateFavourites();
        }

        public Dictionary<FavouriteTreeItem, Dictionary<string, string>> FavouritesTree { get; set; }

        private void UpdateFavourites()
        {
            // The tree is rebuilt from scratch on every change rather than patched.
            FavouritesTree.Clear();
            foreach (KeyValuePair<string, List<PublishedFile>> pair in _favourites)
            {
                // Empty groups get no tree node.
                if (pair.Value.Count > 0)
                {
                    PublishedFile firstFile = pair.Value.First();
                    Connection connection = null;

                    if (firstFile is PublishedGrid publishedGridConn)
                    {
                        connection = publishedGridConn.Grid.Report.Connection;
                    }
                    else if (firstFile is PublishedTable publishedTableConn)
                    {
                        connection = publishedTableConn.Table.Query.Connection;
                    }

                    FavouriteTreeItem connectionKey = new FavouriteTreeItem(connection);
                    // GetReportList looks the group up again by this derived key, so it relies on
                    // the connection's key matching the dictionary key.
                    FavouritesTree.Add(connectionKey, GetReportList(connectionKey.Key));
                }
            }
        }

        private Dictionary<string, string> GetReportList(string connKey)
        {
            Dictionary<string, string> favouriteList = new Dictionary<string, string>();

            foreach (PublishedFile pgFile in _favourites[connKey])
            {
                if (!(_deletedItems.Contains(pgFile)))
                {
                    string date = pgFile.PublicationInfo.DatePublished.ToShortDateString();
                    string name = pgFile.PublicationInfo.Name;

                    // A pending rename replaces the stored name only in the displayed list.
                    if (_renamedItems.ContainsKey(pgFile))
                    {
                        name = _renamedItems[pgFile];
                    }

                    // Add throws on a duplicate name within one group.
                    favouriteList.Add(name, date);
                }
            }

            return favouriteList;
        }

        public void DeleteFavourite(string connKey, string name)
        {
            if (_favourites.ContainsKey(connKey))
            {
                // Find uses an exact, case-sensitive match on the stored name and returns the
                // first match. A file with a pending rename is therefore still found by its old
                // name.
                PublishedFile pgFile = _favourites[connKey].Find(r => r.PublicationInfo.Name == name);
                if (pgFile != null)
                {
                    _deletedItems.Add(pgFile);
                    UpdateFavourites();
                }
            }
        }

        public void RenameFavourite(string connKey, string name, string newName)
        {
            if (_favourites.ContainsKey(connKey))
            {
                PublishedFile pgFile = _favourites[connKey].Find(r => r.PublicationInfo.Name == name);

                if (pgFile != null)
                {
                    // The check runs against stored and staged names, case-insensitively under the
                    // current culture.
                    if (FavouriteExists(connKey, newName) || _renamedItems.Any(r => _favourites[connKey].Contains(r.Key) && string.Equals(r.Value, newName, System.StringComparison.CurrentCultureIgnoreCase)))
                    {
                        throw new System.Exception(TextResources.GetString("FavouriteExists"));
                    }

                    _renamedItems.Add(pgFile, newName);
                    UpdateFavourites();
                }
            }
        }

        /// <summary>
        /// Only stored names are compared, not staged renames or deletions. For example, "report"
        /// matches a stored "Report". The group key must exist, or the indexer throws.
        /// </summary>
        public bool FavouriteExists(string connKey, string name)
        {
            return _favourites[connKey].Any(pg => string.Equals(pg.PublicationInfo.Name, name, System.StringComparison.CurrentCultureIgnoreCase));
        }

        public override void AcceptEdit()
        {  
            // Deletions run before renames, so a rename staged for a deleted file is never
            // written.
            foreach (KeyValuePair<string, List<PublishedFile>> pair in _favourites)
            {
                // Delete
                pair.Value.RemoveAll(fav => _deletedItems.Contains(fav));

                // Rename
                pair.Value.ForEach(fav =>
                {
                    fav.PublicationInfo.Name = _renamedItems.ContainsKey(fav) ? _renamedItems[fav] : fav.PublicationInfo.Name;
                });
            }

            // Settings are saved only after both kinds of change have been applied to the shared
            // dictionary.
            Settings.SaveSettings();
            base.AcceptEdit();
        }
    }

    public class FavouriteTreeItem
    {
        public FavouriteTreeItem(Connection conn)
        {
            Connection = conn;
        }

        public Connection Connection { get; set; }

        /// <summary>
        /// With no connection the description is an empty string.
        /// </summary>
        public string Description => Connection != null ? View.DataView.ObjectDescriptionHelper.GetConnectionCaption(Connection) : "";

        /// <summary>
        /// The key is recomputed from the connection on every access.
        /// </summary>
        public string Key => Connection.GetConnectionKey();
    }
}
