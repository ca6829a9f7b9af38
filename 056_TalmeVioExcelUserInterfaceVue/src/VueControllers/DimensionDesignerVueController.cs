/*
 * Connects a hierarchy editor dialog to its web view. On top of the base hierarchy routes, it
 * answers a request for the dialog's tab and tree settings, and it answers a close request that
 * runs the editor's OK or Cancel command.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers {
    public class DimensionDesignerVueController : HierarchyVueController {
        
        HierarchyViewModel _hierVm;
        HierarchyEditorViewModel _editor;
        
        /// <summary>
        /// The editor's HierarchyView is passed to the base and also kept here, so both sides read
        /// the same hierarchy state.
        /// </summary>
        public DimensionDesignerVueController(ApplicationContext ctx, HierarchyEditorViewModel hier, ConnectionVueController connectionCtrl) : base(ctx, hier.HierarchyView, connectionCtrl) {
            _editor = hier;
            _hierVm = hier.HierarchyView;
            Handlers.Add("/getdialogsettings", args => GetDialogSettings(args.parms, args.incomingJson));
            Handlers.Add("/closeform", args => CloseForm(args.parms));
        }

        private string GetDialogSettings(Dictionary<string, string> parms, string incomingJson) {
            // The advanced tab is reported as shown only when the hierarchy asks for it and also
            // allows it.
            return JsonConvert.SerializeObject(new {
                ShowMemberPropertiesTab = _hierVm.ShowMemberPropertiesTab,
                ShowAdvancedTab = _hierVm.ShowAdvancedTab && _hierVm.CanShowAdvancedTab,
                OpenTreeToMember = _hierVm.OpenTreeToMember,
                DisplayProperty = _hierVm.DisplayProperty,
                SingleMembersOnly = _hierVm.SingleMembersOnly,
                IsMemberSelectorSlicer = IsMemberSelectorSlicer,
            });
        }

        private string CloseForm(Dictionary<string, string> query) {
            // Boolean.Parse throws when the "result" key is missing or its value is not "true" or
            // "false", ignoring case.
            bool result = Boolean.Parse(query["result"]);
            if (result) {
                _editor.OK.Execute(null);
            } else {
                // Only the cancel path closes the view here, with false.
                _editor.Cancel.Execute(null);
                _editor.CloseView(false);
            }
            return JsonConvert.SerializeObject("ok");
        }

        public bool IsMemberSelectorSlicer { get; set; }
    }
}
