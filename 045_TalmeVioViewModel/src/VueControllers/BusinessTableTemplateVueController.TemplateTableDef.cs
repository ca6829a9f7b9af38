/*
 * Applies a user template sent as JSON to the view model: two flags, the current year count, five
 * rule selections, the time hierarchy setting and pickers, and one entry per column. It then
 * raises the table-changed notification and returns a JSON status object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TalmeVio.ViewModel.VueControllers
{
    public partial class BusinessTableTemplateVueController : ReportVueController
    {
        private string SetTemplateTableDef(Dictionary<string, string> query, string json)
        {
            dynamic userTemplate = JsonConvert.DeserializeObject(json);

            ViewModel.UserTemplateIsDate = (bool)userTemplate.userTemplateIsDate;
            ViewModel.UserTemplateIsScenarioPlan = (bool)userTemplate.isScenarioPlan;
            // A missing or null count becomes 0 through the nullable cast.
            ViewModel.CurrentYearCount = ((int?)userTemplate.currentYearCount).GetValueOrDefault();

            SetRuleSelection(query, ViewModel.ActualRule, userTemplate.rules.actual); //Rules - Actual
            SetRuleSelection(query, ViewModel.PlanRule, userTemplate.rules.plan); //Rules - Plan
            SetRuleSelection(query, ViewModel.ForecastRule, userTemplate.rules.forecast); //Rules - Forecast
            SetRuleSelection(query, ViewModel.CurrentYearRule, userTemplate.rules.currentyear); //Rules - Current Year
            SetRuleSelection(query, ViewModel.CurrentMonthRule, userTemplate.rules.currentmonth); //Rules - Current Month

            ViewModel.TimeHierarchiesSeparate = (bool)userTemplate.timeHierarchiesSeparate.timeYear; //Time Hierarchies Stored Separately - Time Year
            SetTimeCalculation(ViewModel.TimeYearPicker, userTemplate.timeYear); //Time Hierarchies Calculation - Time Year
            SetTimeCalculation(ViewModel.TimeMonthPicker, userTemplate.timeMonth); //Time Hierarchies Calculation - Time Month

            // The view model's column count drives the loop, so the JSON columns array must have
            // at least that many entries, and any extra entries are ignored.
            for (int i = 0; i < ViewModel.Columns.Count; i++) //columns
            {
                SetColumn(ViewModel.Columns[i], query, userTemplate.columns[i]);
            }

            var ok = new { status = "ok" };
            // This runs only after every setting has been applied, so the notification sees the
            // complete template state.
            OnTableChanged();
            return JsonConvert.SerializeObject(ok);
        }
    }
}
