/*
 * Search hits from the SQL repository are kept only if they are report files, and each becomes an
 * object with its full path and its chain of parent folders, each folder carrying its accumulated
 * path and an ID from GetFolderIdFromPath.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalmeVio.ViewModel;

namespace TalmeVio.Web.Site.ViewModel
{
    /// <summary>
    /// Repository pages over the SQL repository: folders are loaded one level at a time, and search results carry
    /// each folder's repository ID.
    /// </summary>
    public class SqlRepositoryVueController : RepositoryVueController
    {
        public SqlRepositoryVueController(ApplicationContext ctx) : base(ctx)
        {
        }

        protected override bool LoadRecursively
        {
            get { return false; }
        }

        protected override Task<List<object>> RepositorySearch(string search)
        {
            var result = new List<object>();
            var repository = new TalmeVio.Web.Repository.Repository();
            foreach (string filename in repository.SearchRepository(search).Where(TalmeVio.Model.PublishedFiles.FileFormat.IsReport))
            {
                var folders = filename.Split('/');
                var path = "";
                var wholeLineage = new List<object>();
                // For "/a/b/r" the split gives "", "a", "b", "r"; the last part is the file, the
                // empty part is skipped, so the lineage is "/a" then "/a/b".
                foreach (var folder in folders.Take(folders.Length - 1).Where(f => f.Length > 0))
                {
                    path += "/" + folder;
                    wholeLineage.Add(new { caption = folder, path = path, id = GetFolderIdFromPath(path), type = "folder" });
                }
                // Selected is the deepest folder, or null for a file at the root.
                result.Add(new { fullPath = filename, folders = wholeLineage, selected = wholeLineage.LastOrDefault() });
            }
            // The work is synchronous, so the list is returned as an already completed task.
            return Task.FromResult(result);
        }
    }
}
