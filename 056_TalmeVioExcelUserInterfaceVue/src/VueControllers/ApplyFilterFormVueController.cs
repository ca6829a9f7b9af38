/*
 * Serves a filter form's get and set requests by passing both to a SetFunctionVueController built
 * around the supplied view model. The constructor sets that inner controller's view model and
 * connection before it registers the handlers, so both routes work on the same filter definition.
 */
using System.Collections.Generic;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Model;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.ViewModel.VueControllers.SetFunctions;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    public class ApplyFilterFormVueController : TalmeVio.ViewModel.VueControllers.VueController
    {
        /// <summary>
        /// Inner controller that does the reading and writing of the filter definition for both
        /// handlers.
        /// </summary>
        SetFunctionVueController _setFunctionCtrl;

        public ApplyFilterFormVueController(
            ApplicationContext ctx, 
            IVueController ctrl,
            HierarchyVueController hierCtrl,
            HierarchyPickerVueController hierPickerCtrl,
            SetFunctionViewModel vm) 
            : base(ctx, ctrl)
        {
            _setFunctionCtrl = new SetFunctionVueController(ctx, ctrl, hierPickerCtrl);
            _setFunctionCtrl.ViewModel = vm;
            // The connection is read from the view model's report, so vm and vm.Report must be
            // non-null when the controller is built.
            _setFunctionCtrl.Connection = vm.Report.Connection;

            // Create Handlers
            CreateHandlers();
        }

        void CreateHandlers()
        {
            // Get the Filter
            Handlers.Add(
                "/getfilterdefinition", 
                args => GetFilter(args.parms));

            // Set a Filter
            Handlers.Add(
                "/setfilterdefinition", 
                args => SetFilter(args.parms, args.incomingJson));
        }

        string GetFilter(Dictionary<string, string> query)
        {
            return _setFunctionCtrl.GetSetFunctionDef(query);
        }

        /// <summary>
        /// Passes the query parameters and the incoming JSON on unchanged, and returns the string
        /// the inner controller produces.
        /// </summary>
        string SetFilter(Dictionary<string, string> query, string json)
        {
            return _setFunctionCtrl.SetSetFunctionDef(query, json);
        }
    }
}
