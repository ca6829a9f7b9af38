/*
 * Resolves a measure column of the tabular report editor from a request and returns its
 * description as JSON. FindMeasure parses a JSON definition for table, column, caption and an
 * optional aggregate, then asks Editor.ColumnSets for the match. GetMeasure looks the measure up
 * from query parameters and serializes its names, caption, icon, comparison operator, range values
 * and format string, or throws when nothing matches.
 */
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
        MeasureColumnViewModel FindMeasure(String json)
        {
            // Parsed as dynamic, so an absent aggregate property reads as null instead of failing.
            dynamic measureDef = JsonConvert.DeserializeObject(json);

            // A given aggregate string is parsed into TabularAggregateTypes and passed to the
            // lookup; otherwise the lookup gets only table, column and caption.
            if (measureDef.aggregate!=null)
            {
                return Editor.ColumnSets.FindMeasure((string)measureDef.table, (string)measureDef.column, (string)measureDef.caption, Enum.ParseEnum<TabularAggregateTypes>((string)measureDef.aggregate));
            } else
            {
                return Editor.ColumnSets.FindMeasure((string)measureDef.table, (string)measureDef.column, (string)measureDef.caption);
            }
        }

        string GetMeasure(Dictionary<String, String> query)
        {
            var measure = FindMeasure(query);

            if (measure!=null)
            {
                // Both range values go through GetRangeVariableJson with true, and the icon is the
                // name of the Measure image type.
                return JsonConvert.SerializeObject(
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
            } else
            {
                // A failed lookup ends the request with an exception rather than an empty JSON
                // result.
                throw new Exception("Column not found");
            }
        }

    }
}
