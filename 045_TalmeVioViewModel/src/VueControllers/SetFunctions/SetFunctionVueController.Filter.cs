/*
 * Copies a dynamic JSON filter definition onto a Filter. The left slice and the comparison
 * operation are always set first. The right side is then reset and filled according to the numeric
 * valueComparisonType code.
 */
using System.Collections.Generic;
using Autofac;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using Newtonsoft.Json;

namespace TalmeVio.ViewModel.VueControllers.SetFunctions
{
    public partial class SetFunctionVueController : VueController
    {
        /// <summary>
        /// Because def is dynamic, a missing or mistyped member only fails at runtime.
        /// </summary>
        private void SetFilter(Filter filter, Dictionary<string, string> query, dynamic def)
        {
            SetSlice(filter.LeftDimensions, query, def.leftMeasure, def.leftSlice);
            filter.FilterOperation = GetRangeVariableFromJson<IVariable<ComparisonOperators>>(def.operation);

            //reset filter right side first
            filter.ValueComparisonType = Filter.ValueComparisonTypes.UseValue;
            filter.Value = new DoubleVariable(0);
            // Clearing here means a slice comparison (-1) starts from empty dimensions, and no
            // other code leaves stale right dimensions behind.
            filter.RightDimensions.Clear();

            if (def.valueComparisonType == 1)
            {
                // Code 1 is UseNull: only the type changes here, so Value keeps the 0 from the reset.
                filter.ValueComparisonType = Filter.ValueComparisonTypes.UseNull;
            }
            else if (def.valueComparisonType == -1)
            {
                // Code -1 keeps the UseValue type from the reset and only fills RightDimensions.
                SetSlice(filter.RightDimensions, query, def.rightMeasure, def.rightSlice);
            }
            else if (def.valueComparisonType == 4)
            {
                // Text settings are written only for code 4, so other codes leave any earlier
                // Texts, SearchType and CaseSensitivity untouched.
                filter.ValueComparisonType = Filter.ValueComparisonTypes.UseText;
                filter.Texts = GetRangeVariableFromJson<IVariable<string[]>>(def.texts);
                filter.SearchType = GetRangeVariableFromJson<IVariable<SearchStringTypes>>(def.searchType);
                filter.CaseSensitivity = GetRangeVariableFromJson<IVariable<CaseSensitivities>>(def.caseSensitivity);
                filter.AllowNullText = new BoolVariable((bool)def.allowNullText);
            }
            else
            {
                // Any other code, such as 0 or an unknown number, keeps UseValue and reads a
                // numeric value.
                filter.Value = GetRangeVariableFromJson<IVariable<double>>(def.value);
            }
        }
    }
}
