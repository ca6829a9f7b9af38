/*
 * Site-specific subclasses of two shared Vue controllers. The advanced-selections controller
 * overrides two dialog handlers so that each one ignores its query and returns the JSON string
 * "ok". The repository controller makes loading recursive and implements repository search. For
 * each report file found, it builds the chain of parent folders and marks the deepest folder as
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Web;

using Newtonsoft.Json;

using TalmeVio;

using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.ViewModel;
using TalmeVio.View;

using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ViewModels;

using TalmeVio.Model;

using TalmeVio.Extensions;

using Microsoft.Identity.Client;

using MVC = TalmeVio.Web.Mvc;
using SessionKeys = TalmeVio.Web.Site.WebControls.Session;

using MemberSelection = TalmeVio.Data.ReportDefinition.MemberSelection;
using TalmeVio.ViewModel.VueControllers;


namespace TalmeVio.Web.Site.ViewModel
{
    public class AdvancedSelectionsVueController : TalmeVio.ViewModel.VueControllers.AdvancedSelectionsVueController
    {
        public AdvancedSelectionsVueController(ApplicationContext ctx, IVueController ctrl, HierarchyVueController hierCtrl, HierarchyPickerVueController hierPickerCtrl)
            : base(ctx, ctrl, hierCtrl, hierPickerCtrl)
        {
        }

        /// <summary>
        /// The query is never read; the handler replies with the serialized string "ok" whatever
        /// the request contains.
        /// </summary>
        protected override string ShowEditAdvancedSelectionItemDialog(Dictionary<string, string> query)
        {
            return JsonConvert.SerializeObject("ok");
        }

        protected override string AddSetFunction(Dictionary<string, string> query)
        {
            return JsonConvert.SerializeObject("ok");
        }
    }

    public class DorriliaRepositoryVueController : RepositoryVueController
    {
        public DorriliaRepositoryVueController(ApplicationContext ctx) : base(ctx)
        {
        }
        
        protected override bool LoadRecursively {
            get {
                return true;
            }
        }

        /// <summary>
        /// Runs synchronously and wraps the list in a completed task. Only files that
        /// FileFormat.IsReport accepts make it into the result.
        /// </summary>
        protected override Task<List<object>> RepositorySearch(string search)
        {
            List<object> result = new List<object> ();

            var repository = new TalmeVio.Web.Repository.Repository();
            var filenames = repository.SearchRepository(search);
            foreach (string filename in filenames)
            {
                if (TalmeVio.Model.PublishedFiles.FileFormat.IsReport(filename))
                {
                    // The last segment is the file name and is dropped. For "a/b/r.xlsx" the
                    // folders are "a" and "b", with paths "/a" and "/a/b", and "/a/b" becomes
                    // selected.
                    var folders = filename.Split(new char[] { '/' });
                    var allFolders = folders.Take(folders.Length - 1);

                    var path = "";
                    var wholeLineage = new List<object>();
                    foreach (var folder in allFolders)
                    {
                        path += "/" + folder;
                        wholeLineage.Add( new { caption = folder, path = path, type = "folder" });
                    }

                    //last entry
                    dynamic selected = wholeLineage.LastOrDefault();

                    // A file name with no '/' gives an empty lineage, so LastOrDefault is null and
                    // selected is sent as null.
                    result.Add(new
                    {
                        fullPath = filename,
                        folders = wholeLineage,
                        selected = (object)selected == null ? null : new { caption = selected.caption, path = selected.path, type = "folder" }
                    });
                }
            }

			return Task.FromResult(result);
        }

    }

}
