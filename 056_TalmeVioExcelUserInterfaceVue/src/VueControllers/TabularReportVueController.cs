/*
 * Adapts the shared tabular report controller for Excel by adding a number format dialog that acts
 * on the workbook set given to the constructor.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Excel.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.Tabular;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    public class TabularReportVueController : TalmeVio.ViewModel.VueControllers.TabularReportVueController
    {
        public TabularReportVueController(ApplicationContext ctx, WorkbookSet wbs, TabularReportEditorViewModel vm) : base(ctx, vm, new VueController(ctx))
        {
            // The cast goes through object so the base field can be used as this project's
            // VueController, which provides ShowNumberFormat.
            var controller = (VueController)(object)this._ctrl;
            Dialogs = new Dictionary<string, Func<VueHandlerParameters, string>>()
            {
                { "numberformat", (args) => controller.ShowNumberFormat(wbs, args.parms["format"]) },
            };
        }
    }
}
