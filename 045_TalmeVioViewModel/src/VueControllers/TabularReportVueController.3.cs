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
            dynamic x = JsonConvert.DeserializeObject(json);
            var measure = FindMeasure(query);
            if (measure != null)
            {
                measure.ComparisonOperator =
                    Enum.ParseEnum<ComparisonOperators>((string)x.comparisonOperator);

                // Keys missing from the JSON leave the measure's current values in place.
                if (x.value1 != null)
                    measure.Value1 =
                        GetRangeVariableFromJson<IVariable<double>>(x.value1);

                // The second threshold is replaced only when the client sends one and the measure
                // already has a Value2; a measure without one never gains it here.
                if (x.value2 != null && measure.Value2 != null)
                    measure.Value2 =
                        GetRangeVariableFromJson<IVariable<double>>(x.value2);

                if (x.format != null)
                    measure.FormatString = (string)x.format;
            }

            // This runs even when no measure matches the query, so the table is marked changed
            // either way.
            OnTableChanged();
            return GetMeasure(query);
        }
    }
}
