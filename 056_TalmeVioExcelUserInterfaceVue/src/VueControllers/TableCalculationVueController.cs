/*
 * Exposes one table calculation to a Vue page through three handlers: one reads it as JSON, one
 * writes part of it back, and one opens a number format dialog for a column. Every handler returns
 * a JSON string. The view model and workbook set passed in are the state these handlers share.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.ViewModels.Calculations;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    internal partial class TableCalculationVueController : TalmeVio.ViewModel.VueControllers.VueController
    {
        private WorkbookSet _wbs;
        public TableCalculationViewModel ViewModel { get; private set; }
        public TableCalculationVueController(ApplicationContext ctx, TableCalculationViewModel vm, WorkbookSet wbs) : base(ctx, new VueController(ctx))
        {
            ViewModel = vm;
            _wbs = wbs;
            // The get and set handlers both work on ViewModel.Calculation, so a value written by a
            // set is returned by the next get.
            Handlers.Add("/getcalculation", args => GetCalculation());
            Handlers.Add("/setcalculation", args => SetCalculation(args.incomingJson));
            Handlers.Add("/numberformatcalculation", args => NumberFormat(args.parms));
        }

        private string GetCalculation()
        {
            dynamic calculation = new
            {
                guid = ViewModel.Calculation.Guid,
                title = ViewModel.Calculation.Title,
                formula = ViewModel.Calculation.Formula,
                insertBefore = ViewModel.Calculation.InsertBefore,
                attachedTo = ViewModel.AttachedTo,
            };

            return JsonConvert.SerializeObject(calculation);
        }

        private string SetCalculation(string json)
        {
            // Only title and insertBefore are copied back. Any guid, formula or attachedTo the
            // page sends is ignored.
            dynamic deserializeJson = JsonConvert.DeserializeObject(json);
            ViewModel.Calculation.Title = (string)deserializeJson.title;
            ViewModel.Calculation.InsertBefore = (bool)deserializeJson.insertBefore;

            return JsonConvert.SerializeObject("ok");
        }

        private string NumberFormat(Dictionary<string, string> query)
        {
            // The Dictionary indexer throws KeyNotFoundException if the query has no caption.
            string caption = query["caption"];
            FormatMemberForm.ShowFormatForm("Column", caption, _wbs, false, true);

            return JsonConvert.SerializeObject("ok");
        }
    }
}
