/*
 * Applies a JSON measure definition to the measure that the query selects, then raises the
 * table-changed notification and returns what GetMeasure gives for the same query.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Autofac;
using Autofac.Features.Indexed;
using Newtonsoft.Json;
using Serilog;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Repository;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Tabular;

namespace TalmeVio.ViewModel.VueControllers
{
    public partial class TabularReportVueController : VueController
    {
        private string SetMeasure(Dictionary<string, string> query, string json)
        {
            dynamic measureDef = JsonConvert.DeserializeObject(json);
            // If no measure matches, nothing is updated, but the notification and read-back below
            // still run.
            var measure = FindMeasure(query);
            if (measure != null)
            {
                measure.ComparisonOperator =
                    Enum.ParseEnum<ComparisonOperators>((string)measureDef.comparisonOperator);

                // A field that is absent from the JSON keeps the measure's current value.
                if (measureDef.value1 != null)
                    measure.Value1 =
                        GetRangeVariableFromJson<IVariable<double>>(measureDef.value1);

                // Value2 is replaced only when the measure already has one, so this call cannot
                // add a second value.
                if (measureDef.value2 != null && measure.Value2 != null)
                    measure.Value2 =
                        GetRangeVariableFromJson<IVariable<double>>(measureDef.value2);

                if (measureDef.format != null)
                    measure.FormatString = (string)measureDef.format;
            }

            OnTableChanged();
            return GetMeasure(query);
        }
    }
}
