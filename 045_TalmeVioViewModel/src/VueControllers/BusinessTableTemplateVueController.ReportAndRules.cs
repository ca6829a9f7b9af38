/*
 * Applies JSON definitions sent by the client to the current report and to its rule selections.
 * SetReport refreshes the report from the workbook found by the query and then raises a table
 * change, while SetRuleSelection copies a dynamic definition onto a RuleSelection: a rule member
 * or picker member, then the custom-slice flag and slice.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.VueControllers
{
    public partial class BusinessTableTemplateVueController : ReportVueController
    {

        private string SetReport(Dictionary<string, string> query, string json)
        {
            var wb = _ctrl.GetWorkbook(query);
            // The selected hierarchy is saved before the update and restored after ReportUpdated,
            // so the user's choice survives the refresh.
            var tempHierarchy = ViewModel.Report.SelectedHierarchy;
            UpdateReport(wb, json, ViewModel, ViewModel.Table);
            ViewModel.Report.ReportUpdated();
            ViewModel.Report.SelectedHierarchy = tempHierarchy;
            OnTableChanged();
            // Serializing the string gives the JSON literal "ok" with quotes.
            return JsonConvert.SerializeObject("ok");
        }

        private void SetRuleSelection(Dictionary<string, string> query, RuleSelection rule, dynamic def)
        {
            // A null rule or definition leaves everything unchanged.
            if (rule != null && def != null) { 
                rule.IsRuleMember = def.isRuleMember;
                if (rule.IsRuleMember) {
                    // An empty or missing name keeps the previous member; a name matching no
                    // member sets null.
                    if (def.selectedRuleMember != null && !string.IsNullOrEmpty((string)def.selectedRuleMember.uniqueName)) rule.SelectedRuleMember = rule.RuleMembers.FirstOrDefault(mem => mem.UniqueName == (string)def.selectedRuleMember.uniqueName);
                }
                else SetMemberPickerSelection(rule.SelectedPickerMember, query, def.selectedPickerMember);
                rule.UseCustomSlice = (bool)def.useCustomSlice;
                // The cube slice is applied only for a TalmeVio.Data.Connection; other connection
                // types leave the calculation slice unchanged.
                if (ViewModel.Connection.Connection is TalmeVio.Data.Connection c) SetCubeSlice(rule.CalculationSlice, c, query, def.slice);
            }
        }
    }
}
