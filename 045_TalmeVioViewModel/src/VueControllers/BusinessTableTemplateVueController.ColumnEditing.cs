/*
 * Handles column-editing requests for a business table template, each taking a string query
 * dictionary. The reposition, duplicate and delete handlers read indexes from the query and change
 * `ViewModel.Columns`. They then call `OnTableChanged` and return the whole column list serialized
 * as JSON. `SetExpressionPart` copies a dynamic definition onto an expression part, and
 * `ChangeReportConnection` points the hierarchy picker at the new connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.View;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.VueControllers
{
	public partial class BusinessTableTemplateVueController : ReportVueController
	{
        private void SetExpressionPart(
            BusinessTableTemplateColumnExpressionPartViewModel part,
            Dictionary<string, string> query,
            dynamic def)
        {
            SetMemberPickerSelection(part.CalculationMember, query, def.member);

            // A missing `selectedCalculationType` yields a null type, so `FirstOrDefault` picks an
            // entry whose `Value` is null, or returns null if none exists.
            MdxCalculationTemplate.Types? type = def.selectedCalculationType != null ? (MdxCalculationTemplate.Types?)Enum.ParseEnum<MdxCalculationTemplate.Types>((string)def.selectedCalculationType) : (MdxCalculationTemplate.Types?)null;
            part.SelectedCalculationType = part.CalculationTypes.FirstOrDefault(t => t.Value == type);

            part.UseCustomSlice = (bool)def.useCustomSlice;

            // The slice is applied only when a custom slice is on and the connection is a
            // `Connection`; otherwise the part's existing slice is left as it is.
            if (part.UseCustomSlice && ViewModel.Connection.Connection is Connection conn)
            {
                SetCubeSlice(part.CalculationSlice, conn, query, def.slice);
            }
        }

        private string RepositionColumn(Dictionary<string, string> query)
        {
            // Indexes are parsed as `short`, so values beyond that range throw
            // `OverflowException`, and indexes outside the list throw on access.
            int from = short.Parse(query["from"]);
            int to = short.Parse(query["to"]);
            var toMove = ViewModel.Columns[from];         

            // `to` is measured before removal. With 3 columns, from 0 to 3, only 2 remain after
            // `RemoveAt`, so `Insert(3)` would throw; appending puts the column last.
            bool addLast = to == ViewModel.Columns.Count;

            ViewModel.Columns.RemoveAt(from);
            if (addLast)
            {
                ViewModel.Columns.Add(toMove);
            }
            else
            {
                ViewModel.Columns.Insert(to, toMove);
            }
            OnTableChanged();
            return Newtonsoft.Json.JsonConvert.SerializeObject(ViewModel.Columns?.Select((c) => GetColumnsJson(c)));
        }

        private string DuplicateColumn(Dictionary<string, string> query)
        {
            int index = short.Parse(query["index"]);

            ViewModel.Columns[index].Copy.Execute(null);
            OnTableChanged();
            return Newtonsoft.Json.JsonConvert.SerializeObject(ViewModel.Columns?.Select((c) => GetColumnsJson(c)));
        }

        private string DeleteColumn(Dictionary<string, string> query)
        {
            int index = short.Parse(query["index"]);

            ViewModel.Columns[index].Delete.Execute(null);
            OnTableChanged();
            return Newtonsoft.Json.JsonConvert.SerializeObject(ViewModel.Columns?.Select((c) => GetColumnsJson(c)));
        }

        private string GenerateColumns()
        {
            ViewModel.ApplyTemplate.Execute(null);
            OnTableChanged();
            // Returns the JSON string "ok" rather than the column list.
            return Newtonsoft.Json.JsonConvert.SerializeObject("ok");
        }

        protected override string ChangeReportConnection(Dictionary<string, string> query)
        {
            // The base call runs first so that `ViewModel.Connection` already holds the new
            // connection; a non-`Connection` value reaches the picker as null.
            var result = base.ChangeReportConnection(query);
         
            _hierPickerCtrl.SetConnection(ViewModel.Connection.Connection as Connection);

            return result;
        }
    }


}
