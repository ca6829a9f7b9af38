using Autofac;
using Autofac.Core;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using TalmeVio.Core;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.ViewModel.Tabular;
using TalmeVio.Resources;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.ViewModel.VueControllers
{
    public partial class TabularReportVueController : VueController
    {
        /// <summary>
        /// Parses a JSON object with table, column and caption, plus an optional aggregate; the
        /// aggregate decides which FindMeasure overload is used.
        /// </summary>
        MeasureColumnViewModel FindMeasure(String json)
        {
            dynamic dyn = JsonConvert.DeserializeObject(json);

            // A missing aggregate property and an explicit JSON null both read as null here, so
            // both take the lookup without an aggregate.
            if (dyn.aggregate!=null)
            {
                return Editor.ColumnSets.FindMeasure((string)dyn.table, (string)dyn.column, (string)dyn.caption, Enum.ParseEnum<TabularAggregateTypes>((string)dyn.aggregate));
            } else
            {
                return Editor.ColumnSets.FindMeasure((string)dyn.table, (string)dyn.column, (string)dyn.caption);
            }
        }

        string GetMeasure(Dictionary<String, String> query)
        {
            var measure = FindMeasure(query);

            if (measure!=null)
            {
                string json = JsonConvert.SerializeObject(
                    new
                    {
                        tableName = measure.TableName,
                        columnName = measure.ColumnName,
                        caption = measure.Caption,
                        icon = OlapObjectImageType.Measure.ToString(),
                        comparisonOperator = measure.ComparisonOperator,
                        value1 = GetRangeVariableJson(measure.Value1, true),
                        value2 = GetRangeVariableJson(measure.Value2, true),
                        formatString = measure.FormatString
                    }
                ) ;
                

                return json;
            } else
            {
                // A missing measure is reported by throwing rather than by returning empty JSON.
                throw new Exception("Column not found");
            }
        }

    }
}
