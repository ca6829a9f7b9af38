/*
 * Exposes favourites management to a Vue front end by registering three route handlers in the base
 * controller's Handlers table, each returning a JSON string. Reading flattens the view model's
 * FavouritesTree into an array of groups with nested reports, while delete and rename read request
 * parameters and pass them to the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.ViewModel.ViewModels;


namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    public class ManageFavouritesController : TalmeVio.ViewModel.VueControllers.VueController
    {
        public ManageFavouritesViewModel ViewModel { get; set; }

        public ManageFavouritesController(ApplicationContext ctx, ManageFavouritesViewModel vm) : base(ctx, new VueController(ctx))
        {
            this.ViewModel = vm;

            Handlers.Add("/getfavourites",
                args =>
                {
                    return this.GetFavourites();
                });

            Handlers.Add("/deletefavourite",
                args =>
                {
                    Dictionary<string, string> query = args.parms;
                    return this.DeleteFavourite(query);
                });

            Handlers.Add("/renamefavourite",
                args =>
                {
                    Dictionary<string, string> query = args.parms;
                    return this.RenameFavourite(query);
                });

        }

        private string GetFavourites()
        {
            var sets = new List<object>();
            // Each entry maps a group item to a dictionary of report key to report name, so a
            // group "g1" holding report "r1" named "Sales" becomes
            // {"key":"g1","name":...,"reports":[{"key":"r1","name":"Sales"}]}.
            foreach (KeyValuePair<FavouriteTreeItem, Dictionary<string, string>> item in ViewModel.FavouritesTree)
            {
                sets.Add(new
                {
                    key = item.Key.Key,
                    name = item.Key.Description,
                    reports = item.Value.Select(rep => new
                    {
                        key = rep.Key,
                        name = rep.Value,
                    }),
                });
            }

            return JsonConvert.SerializeObject(sets);
        }

        private string DeleteFavourite(Dictionary<string, string> query)
        {
            // Both parameters are required, because a missing one makes the dictionary indexer
            // throw before the view model is called.
            var key = query["key"];
            var name = query["name"];
            ViewModel.DeleteFavourite(key, name);

            // Success is signalled by the JSON string "ok".
            return JsonConvert.SerializeObject("ok");
        }

        private string RenameFavourite(Dictionary<string, string> query)
        {
            // These reads sit outside the try, so a missing parameter still throws rather than
            // being returned as a message.
            var key = query["key"];
            var name = query["name"];
            var newName = query["newName"];
            try
            {
                ViewModel.RenameFavourite(key, name, newName);

                return JsonConvert.SerializeObject("ok");
            }
            catch (Exception e)
            {
                // Failures return an object with a Message property instead of "ok", so the caller
                // must handle both response shapes.
                return JsonConvert.SerializeObject(new
                {
                    Message = e.Message
                });
            }
        }

    }
}
