/*
 * Overrides two handlers of the base advanced-selections controller that answer queries from the
 * HTML page. Each parses the query's "guid", finds the matching set-function view model with the
 * base lookup, then either runs its Edit command or passes its Children to the base command
 * runner, and replies "ok".
 */
using Newtonsoft.Json;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.VueControllers;
using VueViewModels = TalmeVio.ViewModel.ViewModels;

using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    internal class AdvancedSelectionsVueController : TalmeVio.ViewModel.VueControllers.AdvancedSelectionsVueController
    {
        /// <summary>
        /// Casting null to Connection selects the picker constructor overload that takes a
        /// Connection.
        /// </summary>
        public AdvancedSelectionsVueController(ViewModel.ApplicationContext ctx, IVueController ctrl, HierarchyVueController hierCtrl)
            : base(ctx, ctrl, hierCtrl, new TalmeVio.ViewModel.VueControllers.HierarchyPickerVueController(ctx, ctrl, (TalmeVio.Data.Connection)null))
        {
        }

        /// <summary>
        /// Edit an advanced selection dialog
        /// </summary>
        /// <param name="query">Query from HTML page.</param>
        protected override string ShowEditAdvancedSelectionItemDialog(Dictionary<string, string> query)
        {
            // A missing "guid" key or a malformed value throws here, before any lookup.
            Guid advancedSelctionGuid = Guid.Parse(query["guid"]);

            VueViewModels.ISetFunctionViewModel item = FindAdvancedSelItem(advancedSelctionGuid);
            // An item of neither type gets no command, yet the reply is still "ok".
            if (item is VueViewModels.MemberSetViewModel memberSetViewModel)
                memberSetViewModel.Edit.Execute(null);
            else if (item is VueViewModels.SetFunctionViewModel setFunctionViewModel)
                setFunctionViewModel.Edit.Execute(null);

            // Serializing a plain string yields a quoted JSON string literal, not an object.
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Add a set function to an exiting advanced selection
        /// </summary>
        /// <param name="query">Query from HTML page.</param>
        protected override string AddSetFunction(Dictionary<string, string> query)
        {
            Guid advancedSelctionGuid = Guid.Parse(query["guid"]);
            VueViewModels.ISetFunctionViewModel item = FindAdvancedSelItem(advancedSelctionGuid);

            // Execute add child on selected item
            ExecuteCommand(query, item.Children);

            return JsonConvert.SerializeObject("ok");
        }
    }
}
